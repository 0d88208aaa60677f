/*
 * Hands out display names for formula cards from one shared instance. GenerateDefaultName keeps a
 * short file name when one is given; otherwise it picks one of five patterns at random from the
 * fixed word pools, and the last pattern numbers the card from a call counter.
 * GenerateRankBasedName maps a rank to a fixed label.
 */
using System;
using System.IO;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 公式卡片命名服务
    /// 为每个生成的公式分配有趣、有记忆点的名字
    /// </summary>
    public class CardNamingService
    {
        private static CardNamingService? _instance;
        public static CardNamingService Instance => _instance ??= new CardNamingService();

        /// <summary>
        /// One Random object serves every call, so successive names come from a single sequence.
        /// </summary>
        private System.Random _random = new System.Random();

        // 内容创意库
        private readonly string[] _prefixes = new[]
        {
            "连准", "火热", "稳健", "精准", "神算", "老", "小", "大", "金牌", "王牌",
            "铁", "钢", "铜", "银", "金", "赌神", "赌圣", "赌侠", "赌王", "赌仙",
            "发哥", "星爷", "华哥", "润发", "德华"
        };

        private readonly string[] _names = new[]
        {
            "张", "李", "王", "赵", "刘", "陈", "杨", "黄", "周", "吴",
            "徐", "孙", "马", "朱", "胡", "郭", "何", "高", "林", "郑",
            "发", "华", "明", "强", "伟"
        };

        private readonly string[] _suffixes = new[]
        {
            "王", "师傅", "大师", "专家", "高手", "仙", "神", "圣", "侠", "客",
            "哥", "叔", "伯", "公", "爷", "之神", "传说", "无敌", "称霸", "天下第一"
        };

        // 特殊名称池
        private readonly string[] _funnyNames = new[]
        {
            "梭哈王", "All In哥", "孤注一掷", "稳如老猪", "佛系预测",
            "随缘大师", "欧皇附体", "非酋退散", "锦鲤本鲤", "玄学大师",
            "易经传人", "周易高手", "铁公鸡", "不倒翁", "常胜将猪",
            "百发百中", "弹无虚发", "指哪打哪", "神机妙算", "料事如猪",
            "未卜先知", "赌场克星", "庄家噩梦", "收割机", "印钞机",
            "提款机", "聚宝盆", "财神爷", "送财童猪", "招财猫",
            "猪事顺利", "猪圆玉润", "猪笼入水", "奥利给", "精神小猪",
            "顶级理解", "歪嘴战神", "绝代双骄", "卧龙凤雏",
            "分析界一股清流", "数据挖掘挖掘机", "计算器冒烟了",
            "CPU烧坏了", "键盘搓出火星子", "预测界的小明", 
            "甲乙街最靓的仔", "深井第一深", "公式背后的男人"
        };

        // 已分配的ID计数器
        private int _cardCounter = 0;

        private CardNamingService() { }

        /// <summary>
        /// 生成默认名称
        /// </summary>
        public string GenerateDefaultName(string? formulaFileName = null)
        {
            // The counter rises on every call, including calls that return the file name or a pool
            // name, so the number in the 公式N号 form is the total call count. Example: three calls
            // with short file names followed by a numbered pick give 公式4号.
            _cardCounter++;

            // 如果有原始公式名，优先使用
            if (!string.IsNullOrEmpty(formulaFileName))
            {
                // Only the name without folder and extension is kept. Names of 10 characters or
                // fewer are returned as they are, and longer ones fall through to the random
                // patterns.
                var name = Path.GetFileNameWithoutExtension(formulaFileName);
                // 如果名称太长（超过10个字符），随机选择创意名称
                if (name.Length <= 10)
                {
                    return name;
                }
            }

            // 随机选择一种命名方式
            var nameType = _random.Next(5);
            switch (nameType)
            {
                case 0:
                    return $"{_prefixes[_random.Next(_prefixes.Length)]}{_names[_random.Next(_names.Length)]}";
                case 1:
                    return $"{_names[_random.Next(_names.Length)]}{_suffixes[_random.Next(_suffixes.Length)]}";
                case 2:
                    return $"{_prefixes[_random.Next(_prefixes.Length)]}{_names[_random.Next(_names.Length)]}{_suffixes[_random.Next(_suffixes.Length)]}";
                case 3:
                    return _funnyNames[_random.Next(_funnyNames.Length)];
                default:
                    return $"公式{_cardCounter}号";
            }
        }

        /// <summary>
        /// 根据排名生成名称
        /// </summary>
        public string GenerateRankBasedName(int rank)
        {
            // 纯排名名称
            if (rank == 1) return "🥇 冠军";
            if (rank == 2) return "🥈 亚军";
            if (rank == 3) return "🥉 季军";
            // Every rank of 5 or below other than 1 to 3 lands here, including zero and negative
            // ranks.
            if (rank <= 5) return $"TOP{rank} 精英";
            if (rank <= 10) return $"第{rank}名";
            return $"公式{rank}";
        }
    }
}
