/*
 * Maps Chinese attribute names, with their aliases, to numeric attribute IDs and back. The static
 * constructor builds both lookups once: every name goes into an array sorted by ordinal string
 * order, and the first name seen for each ID goes into a dictionary. FindAttributeId
 * binary-searches the sorted array using the same ordinal comparison, and FindAttributeName reads
 * the dictionary.
 */
using System;

namespace CP_ChartAnalysis.GarravanDialog.Business;

public static class XyAttributeNameRegistry
{
    /// <summary>
    /// Holds every registered name, including aliases and repeats, sorted ordinally so
    /// FindAttributeId can binary-search it.
    /// </summary>
    private static AttributeNameIndex[] s_SortedAttributes;
    /// <summary>
    /// Reverse lookup from ID to name; because TryAdd is used, only the first name registered for
    /// an ID is kept.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, string> s_NamesById = new();

    static XyAttributeNameRegistry()
    {
        // Sets an empty array before building, so the field is never null even while
        // InitializeRegistry is still running.
        s_SortedAttributes = Array.Empty<AttributeNameIndex>();
        InitializeRegistry();
    }

    /// <summary>
    /// All names are collected in a list first and sorted only at the end, since the binary search
    /// needs the final sorted order.
    /// </summary>
    private static void InitializeRegistry()
    {
        var attrList = new System.Collections.Generic.List<AttributeNameIndex>();

        // --- 基础属性 ---
        void Add(string name, int id)
        {
            // IDs are stored as short; the largest ID built here is 3000 + 6*100 + 49 = 3649,
            // which fits.
            attrList.Add(new AttributeNameIndex { Name = name, UniteID = (short)id });
            // Later aliases for an existing ID do not replace the first name, so FindAttributeName
            // returns the name from the earliest Add call.
            s_NamesById.TryAdd(id, name);
        }

        Add("平码一", 0);
        Add("平一", 0);
        Add("平码二", 1);
        Add("平二", 1);
        Add("平码三", 2);
        Add("平三", 2);
        Add("平三岁", 2);
        Add("平码四", 3);
        Add("平四", 3);
        Add("平码五", 4);
        Add("平五", 4);
        Add("平码六", 5);
        Add("平六", 5);
        Add("特码", 6);
        Add("特碼", 6);
        Add("特", 6);
        Add("总分数", 7);
        Add("总分", 7);
        Add("上期数", 8);
        Add("开奖年", 9);
        Add("开奖月", 10);
        Add("开奖日", 11);
        Add("期数", 82);
        Add("期號", 82);
        Add("期数合", 80);
        Add("期合", 80);
        Add("期数尾", 29);
        Add("期尾", 29);

        // --- 扩展属性 ---
        var pShortCn = new[] { "一", "二", "三", "四", "五", "六" };
        for (int k = 0; k < 6; k++)
        {
            Add(pShortCn[k] + "合尾", 12 + k);
        }
        Add("特合尾", 18);
        Add("总合尾", 19);
        Add("期合尾", 20);
        for (int k = 0; k < 6; k++)
        {
            Add("平" + pShortCn[k] + "尾", 21 + k);
            Add(pShortCn[k] + "尾", 21 + k);
        }
        Add("平四尾", 24);
        Add("四后尾", 24);
        Add("特码尾", 27);
        Add("特尾", 27);
        Add("总分尾", 28);
        for (int k = 0; k < 6; k++)
        {
            Add("平" + pShortCn[k] + "肖", 30 + k);
            Add(pShortCn[k] + "肖", 30 + k);
        }
        Add("特码肖", 36);
        Add("特肖", 36);
        for (int k = 0; k < 6; k++)
        {
            Add(pShortCn[k] + "肖位", 37 + k);
        }
        Add("特肖位", 43);
        for (int k = 0; k < 6; k++)
        {
            Add("平" + pShortCn[k] + "段", 44 + k);
        }
        Add("特码段", 50);
        Add("特段", 50);
        for (int k = 0; k < 6; k++)
        {
            Add("平" + pShortCn[k] + "头", 51 + k);
        }
        Add("特码头", 57);
        Add("特头", 57);
        for (int k = 0; k < 6; k++)
        {
            Add(pShortCn[k] + "五行", 58 + k);
        }
        Add("特五行", 64);
        for (int k = 0; k < 6; k++)
        {
            Add(pShortCn[k] + "单双", 200 + k);
        }
        Add("特单双", 206);
        for (int k = 0; k < 6; k++)
        {
            Add(pShortCn[k] + "大小", 210 + k);
        }
        Add("特大小", 216);
        Add("特码大小", 216);
        for (int k = 0; k < 6; k++)
        {
            Add("平" + pShortCn[k] + "波", 65 + k);
            Add(pShortCn[k] + "波", 65 + k);
        }
        Add("特码波", 71);
        Add("特波", 71);
        for (int k = 0; k < 6; k++)
        {
            Add("平" + pShortCn[k] + "合", 72 + k);
        }
        Add("特合", 78);
        Add("特码合", 78);
        Add("总合分", 79);
        Add("总分合", 79);

        // ============================================================
        //   动态模式属性注册
        // ============================================================
        string[] pSuffix = new[] { "一", "二", "三", "四", "五", "六", "特" };
        // Local function AddP captures these two variables, so each loop pass must set them before
        // calling AddP.
        string pName = null;
        string aliasPrefix = null;

        // Registers two names per suffix: one with the bare prefix and one with the alias prefix.
        // For example, j=0 and "卦" gives "一卦" and "平一卦", both mapped to ID 120.
        void AddP(string suffix, int id)
        {
            Add(pName + suffix, id);
            Add(aliasPrefix + suffix, id);
        }

        for (int j = 0; j < 7; j++)
        {
            pName = pSuffix[j];
            // The seventh pass (j=6) uses "特" as the bare prefix and "特码" as the alias prefix
            // instead of "平" plus a number.
            aliasPrefix = j < 6 ? "平" + pName : "特码";

            AddP("同位码", 300 + j);
            AddP("六冲", 310 + j);
            AddP("天干", 320 + j);
            AddP("地支", 330 + j);
            AddP("五音", 340 + j);
            AddP("卦", 120 + j);
            AddP("生克", 130 + j);
            AddP("日用", 140 + j);
            AddP("新半波", 100 + j);
            AddP("九成成码", 110 + j);
            AddP("色肖", 400 + j);
            AddP("门头", 410 + j);
            AddP("猎肖", 420 + j);
            AddP("猎码", 430 + j);
            AddP("猎九宫码", 430 + j);
            foreach (var item in new[] { "类三", "二四", "十八", "一", "二", "四", "五", "七" })
                AddP("双码" + item, 440 + j);
            foreach (var item in new[] { "琴", "棋", "书", "画" })
                AddP(item, 450 + j);
            foreach (var item in new[] { "兰花", "秋菊", "冬竹", "红梅" })
                AddP(item, 460 + j);
            foreach (var item in new[] { "神码", "仙码", "鬼码", "怪码", "大仙码", "圣人码", "贤码", "酒鬼", "酒神", "酒仙", "酒魔", "搭档", "西施", "真龙", "乾坤", "羊羊", "状态", "佐料", "气候", "味", "隼速" })
                AddP(item, 470 + j);
            AddP("七横", 510 + j);
            AddP("尾差", 520 + j);
            AddP("头差", 520 + j);
            AddP("交叉", 530 + j);
            AddP("等于", 540 + j);
            AddP("十神", 470 + j);
            AddP("直线", 470 + j);
            AddP("麻将", 470 + j);
            AddP("纲常", 470 + j);
            AddP("半肖岁一", 420 + j);
            AddP("半头", 410 + j);
            AddP("假肖", 420 + j);
            AddP("段肖", 420 + j);
            foreach (var item in new[] { "乾", "坤", "震", "巽", "坎", "离", "艮", "兑", "天卦", "地卦", "水卦", "火卦", "泽卦", "山卦", "风卦", "雷卦" })
                AddP(item, 120 + j);
            foreach (var item in new[] { "A", "B", "C", "D", "E", "F", "G", "H", "方", "列", "数", "段" })
            {
                // "段" is added only with the bare prefix and only for j<6, so j=6 adds no "特段"
                // here. That name already maps to 50 from the earlier block.
                if (item != "段")
                    AddP(item, 470 + j);
                else if (j < 6)
                    Add(pName + item, 470 + j);
            }
            AddP("平列", 21 + j);
            AddP("大小单双", 220 + j);
            AddP("四方", 230 + j);

            // 合单双大小{n} (n=1~7)
            Add($"合单双大小{j + 1}", 470 + j);

            // 自由属性名
            foreach (var item in new[] { "九成码", "八段", "五段", "四段", "东", "右下", "左上", "小波", "大波", "半波", "猎位九肖", "地魔码", "qDD", "qTE", "qVN", "qUC", "qSR", "BPF", "BPE", "BPD", "BPA", "BPB", "BBX", "AQE", "ABV", "BLE", "BCL", "AAL", "BOZ", "APT", "^AH", "BOY", "AZT", "AZM", "BOX", "BOQ", "BDZ", "BOR", "BNL", "AKP", "BAU", "BOO", "AHD", "AAZ", "BNS", "BBA" })
            {
                string name = item ?? "";
                AddP(name, 470 + j);
            }

            // [模{n}] / [模{cn}] (3000 + j*100 + n)
            for (int n = 1; n <= 49; n++)
            {
                // For j=2 and n=15, cn is "十五" and id is 3215. This registers "三模15", "平三模15",
                // "三模十五" and "平三模十五".
                string cn = NumberToChinese(n);
                int id = 3000 + j * 100 + n;
                AddP($"模{n}", id);
                if (cn != n.ToString())
                    AddP($"模{cn}", id);
            }
        }

        s_SortedAttributes = attrList.ToArray();
        // The comparer must stay identical to the one in FindAttributeId; otherwise the binary
        // search can miss names that are present.
        Array.Sort(s_SortedAttributes, (a, b) => string.Compare(a.Name, b.Name, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns the input's digits unchanged outside 0 to 99. Examples: 7 gives "七", 10 gives "十",
    /// 14 gives "十四", 30 gives "三十", 23 gives "二十三".
    /// </summary>
    private static string NumberToChinese(int number)
    {
        if (number < 0 || number > 99)
            return number.ToString();

        var digits = new[] { "零", "一", "二", "三", "四", "五", "六", "七", "八", "九", "十" };
        if (number <= 10)
            return digits[number];
        if (number < 20)
            return "十" + digits[number % 10];
        if (number % 10 == 0)
            return digits[number / 10] + "十";
        return digits[number / 10] + "十" + digits[number % 10];
    }

    /// <summary>
    /// Returns -1 for null, empty or unregistered names. If a name appears more than once in the
    /// array, the search returns the ID of whichever copy it reaches first.
    /// </summary>
    public static short FindAttributeId(string attributeName)
    {
        if (string.IsNullOrEmpty(attributeName))
            return -1;

        // Input longer than 11 characters is cut to its first 11 before searching. Such input
        // matches only if that prefix is itself a registered name.
        string key = attributeName.Length > 11 ? attributeName.Substring(0, 11) : attributeName;
        int low = 0;
        int high = s_SortedAttributes.Length - 1;

        while (low <= high)
        {
            // (low + high) / 2 cannot overflow here, because the array length is far below
            // int.MaxValue.
            int mid = (low + high) / 2;
            int cmp = string.Compare(key, s_SortedAttributes[mid].Name, StringComparison.Ordinal);

            if (cmp == 0)
                return s_SortedAttributes[mid].UniteID;
            if (cmp < 0)
                high = mid - 1;
            else
                low = mid + 1;
        }

        return -1;
    }

    /// <summary>
    /// Counts every entry, including aliases and names added more than once, so it is larger than
    /// the number of distinct IDs.
    /// </summary>
    public static int GetTotalCount() => s_SortedAttributes.Length;

    /// <summary>
    /// 按属性 ID 反查名称：取最先登记的名称；未登记的 ID 返回 null
    /// </summary>
    public static string? FindAttributeName(int attributeId) => s_NamesById.TryGetValue(attributeId, out var name) ? name : null;

    /// <summary>
    /// One entry in the sorted array; several entries can share the same UniteID.
    /// </summary>
    public class AttributeNameIndex
    {
        public string Name { get; set; } = string.Empty;
        public short UniteID { get; set; }
    }
}
