/*
 * Builds a new attribute record on each call. The name comes from the registry, or, when the
 * registry returns null, it is "属性" plus the ID, such as "属性12". The type field is the ID itself.
 */
using CP_ChartAnalysis.GarravanDialog.Models;

namespace CP_ChartAnalysis.GarravanDialog.Business;

/// <summary>
/// 属性定义表：属性 ID → 属性信息（名称取自 XyAttributeNameRegistry）
/// </summary>
public static class XyAttributeDefinitions
{
    public static NewShuxingDick GetAttributeInfo(int attributeId)
    {
        return new NewShuxingDick
        {
            m_sName = XyAttributeNameRegistry.FindAttributeName(attributeId) ?? $"属性{attributeId}",
            m_nType = attributeId
        };
    }
}
