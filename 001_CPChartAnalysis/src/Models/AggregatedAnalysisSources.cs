/*
 * Model types for aggregated recommendation statistics, license records, LLM source settings and
 * results, monitor reports and the signed-in user. AggregatedStatistics holds a list of
 * AggregatedRecommendation items, and RefreshStatistics rebuilds its frequency tables and a
 * weight-ranked number list from that list. LicenseInfo carries license fields mapped to JSON
 * through Newtonsoft.Json. It builds signature text either in one fixed layout or as many format
 * combinations, and it checks a registration code derived by SHA-256 from the Id and the start of
 * the Signature. LLMTemaSourceDefinition holds a static table of preset configs keyed by source
 * type. UserInfo raises change notifications, and a change to either VIP field also notifies the
 * display properties derived from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CP_ChartAnalysis.Models
{
    /// <summary>
    /// 聚合统计结果类
    /// </summary>
    public class AggregatedStatistics
    {
        /// <summary>
        /// 聚合推荐列表
        /// </summary>
        public List<AggregatedRecommendation> Recommendations { get; set; }

        /// <summary>
        /// 号码频率统计
        /// </summary>
        public Dictionary<int, int> NumberFrequency { get; set; }

        /// <summary>
        /// 生肖频率统计
        /// </summary>
        public Dictionary<string, int> ZodiacFrequency { get; set; }

        /// <summary>
        /// 色波频率统计 (新增)
        /// </summary>
        public Dictionary<string, int> ColorFrequency { get; set; }

        /// <summary>
        /// 纳音五行频率统计 (新增)
        /// </summary>
        public Dictionary<string, int> WuxingFrequency { get; set; }

        /// <summary>
        /// 路特征频率统计 (新增)
        /// </summary>
        public Dictionary<string, int> RoadFrequency { get; set; }

        /// <summary>
        /// 热门推荐列表（按推荐次数排序）
        /// </summary>
        public List<NumberStatistics> TopRecommendations { get; set; }

        /// <summary>
        /// 高级分析运行日志
        /// </summary>
        public List<string> AdvancedLogs { get; set; } = new List<string>();

        public AggregatedStatistics()
        {
            // RefreshStatistics calls Clear on these collections without null checks, so they must
            // stay non-null after construction; in that method only Recommendations is checked for
            // null.
            Recommendations = new List<AggregatedRecommendation>();
            NumberFrequency = new Dictionary<int, int>();
            ZodiacFrequency = new Dictionary<string, int>();
            ColorFrequency = new Dictionary<string, int>();
            WuxingFrequency = new Dictionary<string, int>();
            RoadFrequency = new Dictionary<string, int>();
            TopRecommendations = new List<NumberStatistics>();
        }

        /// <summary>
        /// 刷新统计结果（基于最新的Recommendations）
        /// </summary>
        public void RefreshStatistics()
        {
            // 清空现有统计
            NumberFrequency.Clear();
            // Every table is cleared before the empty check, so a null or empty Recommendations
            // leaves all tables empty instead of holding stale counts. ColorFrequency,
            // WuxingFrequency and RoadFrequency are cleared here but nothing in this method
            // refills them.
            ZodiacFrequency.Clear();
            ColorFrequency.Clear();
            WuxingFrequency.Clear();
            RoadFrequency.Clear();
            TopRecommendations.Clear();

            if (Recommendations == null || Recommendations.Count == 0)
            {
                return;
            }

            // 采用带权频次：统计每个号码的总权重（及推荐次数）
            var weightedCounts = new Dictionary<int, double>();
            double totalWeight = 0.0;

            // 统计号码出现次数及加权总分
            foreach (var recommendation in Recommendations)
            {
                // A zero or negative weight falls back to 1.0, so such a recommendation still
                // counts as a full vote; for example, Weight -2 adds 1.0 to each of its numbers.
                double w = recommendation.Weight > 0 ? recommendation.Weight : 1.0;  // 权重兜底
                totalWeight += w;

                // 统计号码
                if (recommendation.RecommendedNumbers != null)
                {
                    foreach (int number in recommendation.RecommendedNumbers)
                    {
                        // Only numbers 1 to 49 are counted, and anything outside that range is
                        // dropped from both tables. A number repeated inside one recommendation is
                        // counted each time, so a list of [5, 5] with weight w adds 2 to the count
                        // and 2w to the score.
                        if (number >= 1 && number <= 49)
                        {
                            // 统计推荐次数
                            if (!NumberFrequency.ContainsKey(number))
                                NumberFrequency[number] = 0;
                            NumberFrequency[number]++;

                            // 统计：聚合推荐次数和聚合加权总分
                            if (!weightedCounts.ContainsKey(number)) weightedCounts[number] = 0;
                            // The weighted score is the sum of the adjusted weights of every
                            // recommendation that lists the number. For example, number 7 in two
                            // recommendations weighted 0.5 and 2 scores 2.5, while
                            // NumberFrequency[7] is 2.
                            weightedCounts[number] += w;
                        }
                    }
                }

                // 统计生肖
                if (recommendation.RecommendedZodiacs != null)
                {
                    foreach (string zodiac in recommendation.RecommendedZodiacs)
                    {
                        // Blank zodiac entries are skipped. The dictionary uses the default
                        // case-sensitive string comparer, so names that differ only in case are
                        // counted separately. Zodiac counts are plain counts and ignore Weight.
                        if (!string.IsNullOrWhiteSpace(zodiac))
                        {
                            if (!ZodiacFrequency.ContainsKey(zodiac))
                                ZodiacFrequency[zodiac] = 0;
                            ZodiacFrequency[zodiac]++;
                        }
                    }
                }
            }

            // 生成加权后的热门推荐列表（按聚合加权分数降序排序）
            if (weightedCounts.Count > 0)
            {
                // OrderByDescending is a stable sort, so numbers with equal scores keep the order
                // in which the dictionary enumerates them.
                var sortedByWeight = weightedCounts.OrderByDescending(kv => kv.Value).ToList();
                // The divisor is the sum over numbers, so a recommendation with k valid numbers
                // adds k×w to it and the Percentage values add up to 100. For example, scores {7:
                // 2.5, 9: 1.5} sum to 4.0 and give 62.5 and 37.5.
                double sumWeights = weightedCounts.Values.Sum();
                foreach (var kv in sortedByWeight)
                {
                    // Every number that received a valid vote gets one entry, so the list holds at
                    // most 49 items. Count is the unweighted count, and WeightedScore and
                    // FinalScore hold the same weighted sum.
                    TopRecommendations.Add(new NumberStatistics
                    {
                        Number = kv.Key,
                        Count = NumberFrequency.ContainsKey(kv.Key) ? NumberFrequency[kv.Key] : 0,  // 推荐次数（整数）
                        WeightedScore = kv.Value, // 保存聚合加权总分
                        Percentage = sumWeights > 0 ? (kv.Value / sumWeights) * 100.0 : 0.0,  // 按聚合权重分数的比例
                        FinalScore = kv.Value     // 兼容旧字段，直接使用加权总分
                    });
                }
            }
        }

        public bool IsUserVerified { get; set; }
    }

    /// <summary>
    /// Several property pairs share one backing value: LicenseId and Id, IssueDate and CreateDate,
    /// MaxMachineCount and MaxMachines, LastValidationDate and LastValidationTime, and
    /// BoundMachineFingerprintsList and BoundMachineFingerprints. Setting either member of a pair
    /// changes both.
    /// </summary>
    public class LicenseInfo
    {
        public LicenseInfo()
        {
            // Newtonsoft.Json runs this constructor before applying JSON values, so a document
            // without "id" or "licenseId" keeps a fresh GUID string. CreateDate gets Local kind,
            // which later decides what the ToLocalTime and ToUniversalTime signature variants
            // produce.
            Id = Guid.NewGuid().ToString();
            CreateDate = DateTime.Now;
            IsActivated = false;
        }

        [Newtonsoft.Json.JsonProperty("id")]
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// Both "id" and "licenseId" write Id, so if both appear in JSON with different values, the
        /// one read later wins. ToJson writes the same value under both keys.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("licenseId")]
        public string LicenseId { get => Id; set => Id = value; }

        [Newtonsoft.Json.JsonProperty("type")]
        public LicenseType Type { get; set; }

        [Newtonsoft.Json.JsonProperty("userName")]
        public string UserName { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("email")]
        public string Email { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("machineFingerprint")]
        public string MachineFingerprint { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("createDate")]
        public DateTime CreateDate { get; set; }

        /// <summary>
        /// "createDate" and "issueDate" both read and write CreateDate, so the later key in the
        /// JSON text determines the stored value.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("issueDate")]
        public DateTime IssueDate { get => CreateDate; set => CreateDate = value; }

        [Newtonsoft.Json.JsonProperty("expirationDate")]
        public DateTime ExpirationDate { get; set; }

        [Newtonsoft.Json.JsonProperty("isPermanent")]
        public bool IsPermanent { get; set; }

        [Newtonsoft.Json.JsonProperty("permissions")]
        public FeaturePermissions Permissions { get; set; }

        [Newtonsoft.Json.JsonProperty("boundMachineFingerprints")]
        public List<string> BoundMachineFingerprints { get; set; } = new();

        [Newtonsoft.Json.JsonIgnore]
        public List<string> BoundMachineFingerprintsList => BoundMachineFingerprints;

        /// <summary>
        /// Properties without a JsonProperty attribute here and below are still serialized, under
        /// their C# names as keys.
        /// </summary>
        public bool IsActivated { get; set; }

        public DateTime ActivationDate { get; set; }

        public DateTime LastValidationTime { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public DateTime LastValidationDate { get => LastValidationTime; set => LastValidationTime = value; }

        [Newtonsoft.Json.JsonProperty("registrationCode")]
        public string RegistrationCode { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("signature")]
        public string Signature { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("softwareVersion")]
        public string SoftwareVersion { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("maxMachines")]
        public int MaxMachines { get; set; } = 1;

        [Newtonsoft.Json.JsonIgnore]
        public int MaxMachineCount { get => MaxMachines; set => MaxMachines = value; }

        public bool IsRevoked { get; set; }

        public string Remark { get; set; }

        /// <summary>
        /// Expiry is checked against local time, and a permanent license never expires.
        /// ExpirationDate is not set by the constructor, so a non-permanent license that never
        /// receives a date stays at DateTime.MinValue and reads as expired.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsExpired => !IsPermanent && DateTime.Now > ExpirationDate;

        /// <summary>
        /// Professional and Enterprise get the cast value 255, and every other type gets 1. The
        /// expiry is one year from the current local time, and IsPermanent stays false.
        /// </summary>
        public static LicenseInfo CreateLicense(LicenseType type, string userName)
        {
            return new LicenseInfo
            {
                Type = type,
                UserName = userName,
                Permissions = (FeaturePermissions)((type == LicenseType.Professional || type == LicenseType.Enterprise) 
                    ? 255 
                    : 1),
                ExpirationDate = DateTime.Now.AddYears(1)
            };
        }

        /// <summary>
        /// 确保授权具有正确的默认权限（用于处理反序列化时未设置默认值的情况）
        /// </summary>
        public void EnsureDefaultPermissions()
        {
            // This runs only when Permissions is zero, which is the value the enum keeps when JSON
            // has no "permissions" key. It then applies the same type rule as CreateLicense, and
            // any non-zero value read from JSON is left unchanged.
            if (Permissions == (FeaturePermissions)0)
            {
                Permissions = (FeaturePermissions)((Type == LicenseType.Professional || Type == LicenseType.Enterprise)
                    ? 255
                    : 1);
            }
        }

        public string GetLicenseTypeName()
        {
            // Any enum value without a listed name falls back to Type.ToString(), which gives the
            // member name or, for an undefined value, its number.
            return Type switch
            {
                LicenseType.Trial => "试用版",
                LicenseType.Basic => "基础版",
                LicenseType.Professional => "专业版",
                LicenseType.Enterprise => "企业版",
                LicenseType.Developer => "开发者版",
                _ => Type.ToString()
            };
        }

        public string GetSummary()
        {
            var expiryText = IsPermanent ? "永久" : ExpirationDate.ToString("yyyy-MM-dd");
            return $"{GetLicenseTypeName()} - {UserName} ({expiryText})";
        }

        public int GetRemainingDays()
        {
            // Permanent licenses return the fixed value 9999 instead of a computed day count.
            if (IsPermanent) return 9999;
            // The int cast truncates, so 1.9 days left gives 1. A date already passed yields a
            // negative value, which Math.Max turns into 0.
            return Math.Max(0, (int)(ExpirationDate - DateTime.Now).TotalDays);
        }

        public bool HasPermission(FeaturePermissions permission)
        {
            // This passes when every bit of the requested flag set is present, or when Permissions
            // equals All exactly. Asking for a zero flag always passes, because Permissions & 0
            // equals 0.
            return (Permissions & permission) == permission || Permissions == FeaturePermissions.All;
        }

        public bool IsMachineBound(string fingerprint)
        {
            // Both checks use case-sensitive ordinal string equality, so fingerprints differing
            // only in case do not match.
            return fingerprint == MachineFingerprint || BoundMachineFingerprints.Contains(fingerprint);
        }

        public void BindMachine(string fingerprint)
        {
            // A null or empty fingerprint is ignored. The first fingerprint bound also becomes the
            // primary MachineFingerprint, and later ones are only added to the list without
            // duplicates. The MaxMachines limit is not enforced here, so callers must check
            // CanBindNewMachine first.
            if (string.IsNullOrEmpty(fingerprint)) return;
            if (string.IsNullOrEmpty(MachineFingerprint))
            {
                MachineFingerprint = fingerprint;
            }
            if (!BoundMachineFingerprints.Contains(fingerprint))
            {
                BoundMachineFingerprints.Add(fingerprint);
            }
        }

        public bool CanBindNewMachine()
        {
            // With the default MaxMachines of 1, a single bound fingerprint fills the license. A
            // MaxMachines of 0 or less never allows a new binding.
            return BoundMachineFingerprints.Count < MaxMachineCount;
        }

        public string ToJson()
        {
            // The output includes both names of each aliased pair that lacks JsonIgnore, so "id"
            // and "licenseId", and "createDate" and "issueDate", each appear twice with equal
            // values.
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }

        public static LicenseInfo? FromJson(string json)
        {
            // Newtonsoft.Json returns null for the JSON literal null, so callers must handle a
            // null result.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<LicenseInfo>(json);
        }

        /// <summary>
        /// 获取签名原始数据（用于签名验证和注册码生成）
        /// </summary>
        public string GetSignatureData()
        {
            // Fields are joined by '|' in a fixed order. Dates use 14-digit yyyyMMddHHmmss text
            // without milliseconds, enums use their ToString names, and the bool prints as "True"
            // or "False". Changing the order or any format changes the text that signatures are
            // computed over.
            return $"{Id}|{Type}|{UserName}|{Email}|{CreateDate:yyyyMMddHHmmss}|{ExpirationDate:yyyyMMddHHmmss}|{IsPermanent}|{Permissions}|{MachineFingerprint}|{SoftwareVersion}";
        }

        public List<string> GetSignatureDataVariants()
        {
            // This simply returns the exhaustive list, so callers get every combination rather
            // than the single GetSignatureData layout.
            return GetExhaustiveSignatureDataVariants();
        }

        /// <summary>
        /// 获取穷举式签名数据排列组合（动态尝试各字段的多种格式与可能性组合）
        /// </summary>
        public List<string> GetExhaustiveSignatureDataVariants()
        {
            // The list is a cross product of alternative text forms for each field. For example, 4
            // id forms × 2 types × 4 emails × 3 permanence forms × 2 permission forms × 108 date
            // pairs × 4 fingerprints × 8 strings per innermost step gives 663,552 additions before
            // the final Distinct.
            var variants = new List<string>();

            // 字段变体候选
            var typeVariants = new List<string> { Type.ToString(), ((int)Type).ToString() };
            // A flags value made of several names prints as "A, B", so the space-stripped form
            // differs from the plain form. A single-name value yields identical forms, which
            // Distinct later collapses.
            var permVariants = new List<string> { Permissions.ToString(), Permissions.ToString().Replace(" ", ""), ((int)Permissions).ToString() };
            if (Permissions == FeaturePermissions.All)
            {
                permVariants.AddRange(new[] { "All", "all", "255", "BasicAnalysis,AdvancedAnalysis,DataExport,CustomFormula,AutoUpdate,PrioritySupport", "BasicAnalysis,AdvancedAnalysis,DataExport,CustomFormula,AutoUpdate,PrioritySupport".Replace(" ", "") });
            }

            // Email ?? "" keeps a null email from failing. The other entries are fixed
            // alternatives that are tried in the email slot.
            var emailVariants = new List<string> { Email ?? "", "-", "Authorized", "null" };

            var fingerprint = MachineFingerprint ?? "";
            // The empty form makes strings that end in a bare '|' part of the list. ToUpper and
            // ToLower use the current culture.
            var fpVariants = new List<string> { fingerprint, fingerprint.ToUpper(), fingerprint.ToLower(), "" };

            var permVariantsList = new List<string> { IsPermanent.ToString(), IsPermanent.ToString().ToLower(), IsPermanent ? "1" : "0", IsPermanent ? "True" : "False" };

            // SoftwareVersion comes first, followed by fixed alternatives and the empty string.
            // Because SoftwareVersion defaults to empty, the empty form appears twice and Distinct
            // keeps one.
            var versionVariants = new List<string> { SoftwareVersion ?? "1.0.0", "7.2", "1.0.0", "7.3.4", "1.3.1", "V3.0", "" };

            // 日期格式与容错时间偏差（处理 1 秒的时间精度误差）
            var dateTupleVariants = new List<(string c, string e)>();
            // "O" is the round-trip format, which includes fractional seconds and, for Local or
            // Utc kind, an offset or Z. The kind produced by the conversions below therefore
            // changes the text, not just the clock value.
            var dateFormats = new[] { "yyyyMMddHHmmss", "yyyy-MM-dd HH:mm:ss", "yyyy/MM/dd HH:mm:ss", "O" };
            // A Local-kind value is returned unchanged by ToLocalTime. A value with Unspecified
            // kind, such as one read from JSON without an offset, is treated as UTC by ToLocalTime
            // and as local by ToUniversalTime.
            var createDateVariants = new List<DateTime> { CreateDate, CreateDate.ToLocalTime(), CreateDate.ToUniversalTime() };
            var expDateVariants = new List<DateTime> { ExpirationDate, ExpirationDate.ToLocalTime(), ExpirationDate.ToUniversalTime() };

            // Each deviation shifts both dates by the same second, so 3 deviations × 4 formats × 3
            // × 3 gives up to 108 pairs. Repeats are removed by Distinct in the loop below.
            foreach (var deviation in new[] { 0, 1, -1 })
            {
                foreach (var fmt in dateFormats)
                {
                    foreach (var cDate in createDateVariants)
                    {
                        foreach (var eDate in expDateVariants)
                        {
                            dateTupleVariants.Add((cDate.AddSeconds(deviation).ToString(fmt), eDate.AddSeconds(deviation).ToString(fmt)));
                        }
                    }
                }
            }

            // ID前缀变体
            var idVariants = new List<string>
            {
                Id,
                Id.ToLower(),
                Id.ToUpper(),
                Id.Replace("-", "").ToLower(),
                Id.Replace("-", "").ToUpper()
            };

            // 完全穷举核心组合
            foreach (var idVal in idVariants.Distinct())
            {
                foreach (var typeVal in typeVariants.Distinct())
                {
                    foreach (var emailVal in emailVariants.Distinct())
                    {
                        foreach (var permanentVal in permVariantsList.Distinct())
                        {
                            foreach (var permVal in permVariants.Distinct())
                            {
                                foreach (var dateTuple in dateTupleVariants.Distinct())
                                {
                                    foreach (var fpVal in fpVariants.Distinct())
                                    {
                                        // The core form has eight fields; it leaves out the
                                        // fingerprint and version that GetSignatureData appends,
                                        // and it always uses UserName as is. Each step adds the
                                        // core, the core plus fingerprint, and that string plus
                                        // each version form.
                                        var core = $"{idVal}|{typeVal}|{UserName}|{emailVal}|{dateTuple.c}|{dateTuple.e}|{permanentVal}|{permVal}";
                                        variants.Add(core);

                                        var withFp = core + "|" + fpVal;
                                        variants.Add(withFp);

                                        foreach (var verVal in versionVariants.Distinct())
                                        {
                                            variants.Add(withFp + "|" + verVal);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Distinct keeps the first occurrence of each string, so the earliest entries come
            // from deviation 0, the first format and the unconverted dates. When SoftwareVersion
            // is not null, the exact GetSignatureData text is in the list.
            return variants.Distinct().ToList();
        }

        public bool IsSignatureConsistent()
        {
            // If any of the three values is empty, the method returns false before any hashing.
            if (string.IsNullOrEmpty(Id) || string.IsNullOrEmpty(Signature) || string.IsNullOrEmpty(RegistrationCode))
                return false;

            try
            {
                // The hash input is Id followed by up to the first 20 characters of Signature; a
                // shorter Signature is used whole. It is hashed as UTF-8 with SHA-256 and written
                // as 64 lowercase hex digits.
                var signatureData = $"{Id}{Signature.Substring(0, Math.Min(20, Signature.Length))}";
                using var sha256 = System.Security.Cryptography.SHA256.Create();
                var hash = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(signatureData));
                var sb = new System.Text.StringBuilder();
                foreach (var b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                var hashStr = sb.ToString();

                var resultSb = new System.Text.StringBuilder();
                // The loop takes the first 25 hex digits in five groups of 5 joined by '-'. For
                // example, a hash starting "0123456789abcdef0123456789" becomes
                // "01234-56789-ABCDE-F0123-45678" after ToUpper, a 29-character code.
                for (int i = 0; i < 25 && i < hashStr.Length; i += 5)
                {
                    if (i > 0) resultSb.Append("-");
                    var len = Math.Min(5, hashStr.Length - i);
                    resultSb.Append(hashStr.Substring(i, len));
                }
                var expectedCode = resultSb.ToString().ToUpper();

                // The comparison ignores case, so a lowercase registration code matches as well as
                // the uppercased one built above.
                return string.Equals(RegistrationCode, expectedCode, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Any exception during hashing is reported as an inconsistent signature instead of
                // being thrown.
                return false;
            }
        }
    }

    /// <summary>
    /// LLM大模型数据源配置
    /// </summary>
    [Serializable]
    public class LLMDataSourceConfig
    {
        /// <summary>
        /// 数据源ID
        /// </summary>
        public string Id { get; set; } = "llm_datasource";

        /// <summary>
        /// 数据源名称
        /// </summary>
        public string Name { get; set; } = "LLM大模型分析";

        /// <summary>
        /// 数据源描述
        /// </summary>
        public string Description { get; set; } = "基于大模型智能分析推荐";

        /// <summary>
        /// 是否启用
        /// </summary>
        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// 模型类型（本地/API）
        /// </summary>
        public LLMModelType ModelType { get; set; } = LLMModelType.API;

        /// <summary>
        /// API服务商类型
        /// </summary>
        public LLMProvider Provider { get; set; }

        /// <summary>
        /// API Key
        /// </summary>
        public string ApiKey { get; set; } = "";

        /// <summary>
        /// 模型名称
        /// </summary>
        public string ModelName { get; set; } = "deepseek-chat";

        /// <summary>
        /// 自定义API URL（当Provider为Custom时使用）
        /// </summary>
        public string CustomBaseUrl { get; set; } = "";

        /// <summary>
        /// 温度参数
        /// </summary>
        public double Temperature { get; set; } = 0.7;

        /// <summary>
        /// 最大令牌数
        /// </summary>
        public int MaxTokens { get; set; } = 2048;

        /// <summary>
        /// 分析提示词
        /// </summary>
        public string AnalysisPrompt { get; set; } = @"请分析最近的开奖数据，推荐3-8个最可能出现的号码，用JSON格式输出，只输出数字。";

        /// <summary>
        /// 数据源权重（0-1）
        /// </summary>
        public double SourceWeight { get; set; } = 1.0;

        /// <summary>
        /// 分析间隔时间（分钟）
        /// </summary>
        public int AnalysisIntervalMinutes { get; set; } = 60;

        /// <summary>
        /// 最后分析时间
        /// </summary>
        public DateTime LastAnalysisTime { get; set; } = DateTime.MinValue;
    }

    /// <summary>
    /// LLM大模型分析结果
    /// </summary>
    public class LLMAnalysisResult
    {
        /// <summary>
        /// 是否分析成功
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// 推荐号码列表
        /// </summary>
        public List<int> RecommendedNumbers { get; set; }

        /// <summary>
        /// 推荐生肖列表
        /// </summary>
        public List<string> RecommendedZodiacs { get; set; }

        /// <summary>
        /// 置信度（0-1）
        /// </summary>
        public double Confidence { get; set; }

        /// <summary>
        /// 分析时间
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// 原始响应
        /// </summary>
        public string RawResponse { get; set; } = string.Empty;

        /// <summary>
        /// 分析说明
        /// </summary>
        public string AnalysisReasoning { get; set; } = string.Empty;

        /// <summary>
        /// Both lists start empty rather than null, and Timestamp records local creation time until
        /// a caller overwrites it.
        /// </summary>
        public LLMAnalysisResult()
        {
            RecommendedNumbers = new List<int>();
            RecommendedZodiacs = new List<string>();
            Timestamp = DateTime.Now;
        }
    }

    /// <summary>
    /// LLM大模型TEMA数据源配置
    /// </summary>
    [Serializable]
    public class LLMTemaSourceConfig
    {
        /// <summary>
        /// TEMA数据源类型
        /// </summary>
        public LLMTemaSourceType SourceType { get; set; }

        /// <summary>
        /// 数据源ID（基于类型自动生成）
        /// </summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// 数据源名称
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// 数据源描述
        /// </summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// 是否启用
        /// </summary>
        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// 数据源权重（0-1）
        /// </summary>
        public double SourceWeight { get; set; } = 1.0;

        /// <summary>
        /// 分析间隔时间（分钟）
        /// </summary>
        public int AnalysisIntervalMinutes { get; set; } = 60;

        /// <summary>
        /// 分析提示词（针对该TEMA算法优化）
        /// </summary>
        public string AnalysisPrompt { get; set; } = string.Empty;

        /// <summary>
        /// 最后分析时间
        /// </summary>
        public DateTime LastAnalysisTime { get; set; } = DateTime.MinValue;
    }

    /// <summary>
    /// TEMA数据源类型定义
    /// </summary>
    public class LLMTemaSourceDefinition
    {
        /// <summary>
        /// TEMA数据源预定义配置
        /// </summary>
        public static readonly Dictionary<LLMTemaSourceType, LLMTemaSourceConfig> DefaultConfigs = new()
        {
            [LLMTemaSourceType.PatternStatistics] = new LLMTemaSourceConfig
            {
                SourceType = LLMTemaSourceType.PatternStatistics,
                Id = "llm_pattern_stats",
                Name = "规律统计-LLM",
                Description = "基于大模型深度分析开奖规律，识别热号趋势",
                AnalysisPrompt = "请作为专业的彩票规律分析师，重点分析以下内容：\r\n1. 识别近期连续出现的热号模式\r\n2. 分析号码遗漏周期，找出即将回补的冷号\r\n3. 统计奇偶比、大小比的近期规律\r\n4. 重点推荐3-8个最符合规律的号码",
                AnalysisIntervalMinutes = 45
            },
            [LLMTemaSourceType.FreqHotTop10] = new LLMTemaSourceConfig
            {
                SourceType = LLMTemaSourceType.FreqHotTop10,
                Id = "llm_freq_hot10",
                Name = "Freq-Hot-10-LLM",
                Description = "基于大模型深度分析热号TOP10和号码频率",
                AnalysisPrompt = "请作为专业的热号分析师，重点分析：\r\n1. 提取近期出现频率最高的10个号码\r\n2. 分析这些热号的出现间隔规律\r\n3. 判断哪些热号正处于上升期\r\n4. 推荐3-8个最具爆发力的热号",
                AnalysisIntervalMinutes = 30
            },
            [LLMTemaSourceType.HistoryMatch] = new LLMTemaSourceConfig
            {
                SourceType = LLMTemaSourceType.HistoryMatch,
                Id = "llm_history_match",
                Name = "历史匹配-LLM",
                Description = "基于大模型深度分析历史相似走势",
                AnalysisPrompt = "请作为历史数据分析师，重点分析：\r\n1. 找出与当前走势最相似的历史时期\r\n2. 分析相似走势后的下期号码特征\r\n3. 识别历史重复出现的号码模式\r\n4. 推荐3-8个历史最常出现的号码",
                AnalysisIntervalMinutes = 60
            },
            [LLMTemaSourceType.AdvancedAnalysis] = new LLMTemaSourceConfig
            {
                SourceType = LLMTemaSourceType.AdvancedAnalysis,
                Id = "llm_advanced",
                Name = "高级分析-LLM",
                Description = "基于大模型综合分析，多角度深度推荐",
                AnalysisPrompt = "请作为高级综合分析师，全方位分析：\r\n1. 生肖走势、波色规律、五行特征\r\n2. 012路分布、连号模式、遗漏分析\r\n3. 冷热号平衡、奇偶比平衡、大小比平衡\r\n4. 综合推荐3-8个最具综合优势的号码",
                AnalysisIntervalMinutes = 90
            },
            [LLMTemaSourceType.V61PingTema] = new LLMTemaSourceConfig
            {
                SourceType = LLMTemaSourceType.V61PingTema,
                Id = "llm_v61_pingtema",
                Name = "V6.1平特码-LLM",
                Description = "基于大模型V6.1平肖特码分析",
                AnalysisPrompt = "请作为平特码专家，重点分析：\r\n1. 近期平肖走势规律\r\n2. 特码与平肖的关联性\r\n3. 生肖+波色的组合推荐\r\n4. 推荐3-8个最符合V6.1平特码规律的号码",
                AnalysisIntervalMinutes = 50
            }
        };
    }
    /// <summary>
    /// 监控报表：遗漏分析项
    /// </summary>
    public class MonitorOmissionItem
    {
        /// <summary>
        /// This class holds no logic. Every figure and both display strings are filled in by
        /// whatever builds the report, and string members start empty rather than null.
        /// </summary>
        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public int NormalOmission { get; set; }
        public int SpecialOmission { get; set; }
        public string OmissionDisplay { get; set; } = string.Empty;
        public string NormalOmissionDisplay { get; set; } = string.Empty;
        public int Frequency { get; set; }
        public double Score { get; set; }
        public int MaxOmission { get; set; }
        public double AverageOmission { get; set; }
        public string Type { get; set; } = string.Empty;
        public string Severity { get; set; } = string.Empty;
    }

    /// <summary>
    /// 监控报表：核心警告
    /// </summary>
    public class CriticalAlert
    {
        /// <summary>
        /// The string fields start empty, so a new alert has blank Target, Message, Level and
        /// Category until they are set.
        /// </summary>
        public string Target { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string Level { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
    }

    /// <summary>
    /// 监控报表：综合监控详情
    /// </summary>
    public class LotteryMonitorReport
    {
        /// <summary>
        /// The lists start empty so a report can be filled or read without null checks.
        /// GeneratedTime stays DateTime.MinValue unless it is set.
        /// </summary>
        public string LotteryType { get; set; } = string.Empty;
        public DateTime GeneratedTime { get; set; }
        
        public List<MonitorOmissionItem> TopNumberOmissions { get; set; } = new();
        public List<MonitorOmissionItem> TopNumberNormalOmissions { get; set; } = new();
        public List<MonitorOmissionItem> TopZodiacOmissions { get; set; } = new();
        public List<MonitorOmissionItem> TopZodiacNormalOmissions { get; set; } = new();
        public List<MonitorOmissionItem> TopScorers { get; set; } = new();
        
        public List<CriticalAlert> Alerts { get; set; } = new();
        public string Summary { get; set; } = string.Empty;
    }
    /// <summary>
    /// Only IsVip and VipExpiryDate raise change events. Setting names, phone or CreateTime raises
    /// none, so bound views of DisplayName, Level or AvatarPath refresh only when a VIP field
    /// changes.
    /// </summary>
    public class UserInfo : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            // A change to either VIP field also raises events for four derived properties. Those
            // nested calls use other names, so the recursion stops after one level.
            if (propertyName == nameof(IsVip) || propertyName == nameof(VipExpiryDate))
            {
                OnPropertyChanged(nameof(VipStatusText));
                OnPropertyChanged(nameof(VipRemainingDays));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(WelcomeText));
            }
        }

        /// <summary>
        /// 微信 OpenID
        /// </summary>
        public string OpenId { get; set; } = string.Empty;

        /// <summary>
        /// 昵称
        /// </summary>
        public string Nickname { get; set; } = string.Empty;

        /// <summary>
        /// 真实姓名
        /// </summary>
        public string RealName { get; set; } = string.Empty;

        /// <summary>
        /// 微信头像 URL
        /// </summary>
        public string HeadImgUrl { get; set; } = string.Empty;

        /// <summary>
        /// 手机号
        /// </summary>
        public string Phone { get; set; } = string.Empty;

        private bool _isVip;
        /// <summary>
        /// VIP 状态
        /// </summary>
        public bool IsVip
        {
            get => _isVip;
            set
            {
                // Assigning the current value raises no events, which keeps repeated bindings from
                // triggering the derived notifications again.
                if (_isVip != value)
                {
                    _isVip = value;
                    OnPropertyChanged(nameof(IsVip));
                }
            }
        }

        private DateTime? _vipExpiryDate;
        /// <summary>
        /// VIP 到期时间
        /// </summary>
        public DateTime? VipExpiryDate
        {
            get => _vipExpiryDate;
            set
            {
                // Nullable equality treats null and null as equal, so clearing an already empty
                // expiry raises nothing, while going from null to a date does.
                if (_vipExpiryDate != value)
                {
                    _vipExpiryDate = value;
                    OnPropertyChanged(nameof(VipExpiryDate));
                }
            }
        }

        /// <summary>
        /// 收藏的彩票类型 (快权限)
        /// </summary>
        public List<string> FavoriteLotteryTypes { get; set; } = new List<string>();

        /// <summary>
        /// 账号创建时间
        /// </summary>
        public DateTime CreateTime { get; set; } = DateTime.Now;

        /// <summary>
        /// 账号使用月数
        /// </summary>
        public int UsageMonths
        {
            get
            {
                var now = DateTime.Now;
                // The result counts whole calendar months. For example, an account created on day
                // 20 with the current time on day 5 three months later gives 3, and the day check
                // below reduces it to 2. Level maps 0 or more months to 1 through 10.
                int months = (now.Year - CreateTime.Year) * 12 + now.Month - CreateTime.Month;
                if (now.Day < CreateTime.Day) months--;
                // Math.Max keeps a CreateTime in the future from producing a negative month count.
                return Math.Max(0, months);
            }
        }

        /// <summary>
        /// 等级 (1-10)
        /// </summary>
        public int Level => Math.Max(1, Math.Min(UsageMonths + 1, 10));

        /// <summary>
        /// 头像路径 (根据等级动态返回本地资源)
        /// </summary>
        public string AvatarPath => $"avatar_lvl{Level}.png";

        /// <summary>
        /// 显示名称
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(RealName) ? Nickname : RealName;

        /// <summary>
        /// 欢迎语
        /// </summary>
        public string WelcomeText => $"Hi, {DisplayName}";

        /// <summary>
        /// VIP 状态文字
        /// </summary>
        public string VipStatusText => IsVip ? $"尊享会员 (有效期至: {VipExpiryDate:yyyy-MM-dd})" : "普通用户 (未开通)";

        /// <summary>
        /// VIP 剩余天数
        /// </summary>
        public int VipRemainingDays
        {
            get
            {
                // This returns 0 when the user is not VIP or has no expiry date, even if a future
                // date is stored.
                if (!IsVip || !VipExpiryDate.HasValue) return 0;
                // TimeSpan.Days truncates, so 1 day and 23 hours left gives 1, and an expiry
                // already passed gives 0 through the check below.
                var days = (VipExpiryDate.Value - DateTime.Now).Days;
                return days > 0 ? days : 0;
            }
        }
    }
}
