/*
 * Signs and verifies UTF-8 text with RSA, SHA-256 and PKCS#1 v1.5 padding. Keys are given in the
 * .NET XML key format and read element by element with a small string search, and each element's
 * Base64 value is decoded into RSAParameters. VerifySignature defaults to the embedded public key
 * and reports every failure as false. SignData lets exceptions reach the caller and needs a key
 * that carries the private fields. Each call creates its own RSA instance and disposes it
 * afterwards.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace CP_ChartAnalysis.Helpers
{
    /// <summary>
    /// 跨平台 RSA 验证辅助类
    /// </summary>
    public static class CrossPlatformRSA
    {
        // Default Public Key (XML Format)
        public const string DefaultPublicKey = @"<RSAKeyValue><Modulus>3c26n6nPtjPst8O0zlPQJSv5cxVKBnEdxJSFTCt5/wpFl4Kma0a+SXSyz7Awpzx2ococNsOJAyDlQ35nVaKtQXNIIpQFbdyBdlelCcmxMAWZp4VSGNkvC3bGP9Q+KIwHuJET5HORiF7zZDoz+DxRkI2hmwpgIq0jkCvGGOrApMuXgzoe+5ZsSlKqHSfTm1B/St90pFcQ7togq6TWXb7TBZvUotAhXwSmYbPMst1ClxZKIWUbxBEzywpKjGGIZJddEzs17UbOJyn/TEGAmF0qcNyrT4XV+CY51xF13nlDFe5K8VmRf6jsga/RNE2kxUhV2HJmBVmpqtPXoLpXmONohQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// 验证签名
        /// </summary>
        /// <param name="data">原始数据 (Raw JSON String)</param>
        /// <param name="signature">Base64 签名</param>
        /// <param name="publicKeyXml">公钥 (XML Format)</param>
        /// <returns>验证结果</returns>
        public static bool VerifySignature(string data, string signature, string publicKeyXml = DefaultPublicKey)
        {
            try
            {
                using (var rsa = System.Security.Cryptography.RSA.Create())
                {
                    ImportXmlString(rsa, publicKeyXml);
                    var dataBytes = Encoding.UTF8.GetBytes(data);
                    // The signature must be standard Base64. The data is hashed as its UTF-8
                    // bytes, so the signer must have used exactly the same text, whitespace
                    // included.
                    var signBytes = Convert.FromBase64String(signature);
                    return rsa.VerifyData(dataBytes, signBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception)
            {
                // Bad Base64, a malformed key and a wrong signature all end here as false, and the
                // caller cannot tell them apart.
                return false;
            }
        }

        /// <summary>
        /// 生成签名 (Signing)
        /// </summary>
        /// <param name="data">原始数据</param>
        /// <param name="privateKeyXml">私钥 (XML Format)</param>
        /// <returns>Base64 签名</returns>
        public static string SignData(string data, string privateKeyXml)
        {
            using (var rsa = System.Security.Cryptography.RSA.Create())
            {
                ImportXmlString(rsa, privateKeyXml);
                var dataBytes = Encoding.UTF8.GetBytes(data);
                // Signs with the private parameters imported from the XML, and the result is
                // Base64-encoded for transport alongside the data.
                var signedBytes = rsa.SignData(dataBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return Convert.ToBase64String(signedBytes);
            }
        }

        /// <summary>
        /// 手动解析 XML 字符串导入 RSA 参数 (跨平台兼容, 不依赖 FromXmlString)
        /// </summary>
        private static void ImportXmlString(System.Security.Cryptography.RSA rsa, string xmlString)
        {
            var parameters = new RSAParameters();
            
            // Simple XML Parser
            string modulus = GetXmlNodeValue(xmlString, "Modulus");
            string exponent = GetXmlNodeValue(xmlString, "Exponent");
            string p = GetXmlNodeValue(xmlString, "P");
            string q = GetXmlNodeValue(xmlString, "Q");
            string dp = GetXmlNodeValue(xmlString, "DP");
            string dq = GetXmlNodeValue(xmlString, "DQ");
            string inverseQ = GetXmlNodeValue(xmlString, "InverseQ");
            string d = GetXmlNodeValue(xmlString, "D");

            // Absent elements leave their field null. A public key therefore fills only Modulus
            // and Exponent, while a private key fills all eight.
            if (!string.IsNullOrEmpty(modulus)) parameters.Modulus = Convert.FromBase64String(modulus);
            if (!string.IsNullOrEmpty(exponent)) parameters.Exponent = Convert.FromBase64String(exponent);
            if (!string.IsNullOrEmpty(p)) parameters.P = Convert.FromBase64String(p);
            if (!string.IsNullOrEmpty(q)) parameters.Q = Convert.FromBase64String(q);
            if (!string.IsNullOrEmpty(dp)) parameters.DP = Convert.FromBase64String(dp);
            if (!string.IsNullOrEmpty(dq)) parameters.DQ = Convert.FromBase64String(dq);
            if (!string.IsNullOrEmpty(inverseQ)) parameters.InverseQ = Convert.FromBase64String(inverseQ);
            if (!string.IsNullOrEmpty(d)) parameters.D = Convert.FromBase64String(d);

            rsa.ImportParameters(parameters);
        }

        /// <summary>
        /// Searches for the complete tag with its angle brackets, so &lt;P&gt; never matches inside
        /// &lt;DP&gt; and &lt;D&gt; never matches inside &lt;DQ&gt;. If either tag is missing the
        /// result is null, and attributes or spaces inside a tag are not recognized.
        /// </summary>
        private static string? GetXmlNodeValue(string xml, string nodeName)
        {
            string startTag = "<" + nodeName + ">";
            string endTag = "</" + nodeName + ">";
            int start = xml.IndexOf(startTag);
            if (start < 0) return null;
            start += startTag.Length;
            int end = xml.IndexOf(endTag, start);
            if (end < 0) return null;
            return xml.Substring(start, end - start);
        }
    }
}
