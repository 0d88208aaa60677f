namespace CP_ChartAnalysis.Business.Models.Betting
{
    /// <summary>
    /// 投注配置类
    /// 包含投注平台设置、账户信息、投注策略等配置
    /// </summary>
    [Serializable]
    public class BettingConfig
    {
        /// <summary>
        /// 投注平台URL
        /// </summary>
        public string PlatformUrl { get; set; } = "https://example.com/login";

        /// <summary>
        /// 投注彩种编码 (自定义 value)
        /// </summary>
        public string CustomLotteryCode { get; set; } = "";

        /// <summary>
        /// 平台登录用户名
        /// </summary>
        public string Username { get; set; } = "";

        /// <summary>
        /// 平台登录密码
        /// </summary>
        public string Password { get; set; } = "";

        /// <summary>
        /// 自动登录开关
        /// </summary>
        public bool IsAutoLogin { get; set; }

        /// <summary>
        /// 每日预算限额
        /// </summary>
        public decimal DailyBudgetLimit { get; set; } = 1000m;

        /// <summary>
        /// 单期预算上限
        /// </summary>
        public decimal SingleRoundBudget { get; set; } = 100m;

        /// <summary>
        /// 是否在预算内自动建议
        /// </summary>
        public bool FollowSystemRecommendation { get; set; } = true;

        /// <summary>
        /// 默认策略类型
        /// </summary>
        public StrategyType DefaultStrategy { get; set; } = StrategyType.Balanced;

        /// <summary>
        /// 是否仅投特码
        /// </summary>
        public bool OnlyTema { get; set; }

        /// <summary>
        /// 启用热门号码补投
        /// </summary>
        public bool UseTop5ExtraBet { get; set; }

        /// <summary>
        /// 补投金额
        /// </summary>
        public decimal Top5ExtraAmount { get; set; }

        /// <summary>
        /// 启用3分钟延迟投注（启动时开奖后延后投注）
        /// </summary>
        public bool EnableDelayedBetting { get; set; }

        /// <summary>
        /// 检查配置是否有效
        /// </summary>
        public bool IsValid()
        {
            // Only the URL and username are checked. An empty password or a zero budget still
            // counts as valid.
            return !string.IsNullOrEmpty(PlatformUrl) && !string.IsNullOrEmpty(Username);
        }

        /// <summary>
        /// 平台登录表单 - 用户名输入框 ID
        /// </summary>
        public string LoginUserFieldId { get; set; } = "username";

        /// <summary>
        /// 平台登录表单 - 密码输入框 ID
        /// </summary>
        public string LoginPasswordFieldId { get; set; } = "password";

        /// <summary>
        /// 平台登录表单 - 登录按钮 ID
        /// </summary>
        public string LoginButtonId { get; set; } = "loginBtn";

        /// <summary>
        /// 平台下注表单 - 金额输入框 ID
        /// </summary>
        public string AmountInputId { get; set; } = "inputAmount";

        /// <summary>
        /// 平台下注表单 - 确认下注按钮 ID
        /// </summary>
        public string ConfirmBetButtonId { get; set; } = "btnConfirm";

        /// <summary>
        /// 平台下注表单 - 清除按钮 ID
        /// </summary>
        public string ClearBetButtonId { get; set; } = "btnClear";

        /// <summary>
        /// 平台下注号码输入域前缀 (如 num_01)
        /// </summary>
        public string NumberInputPrefix { get; set; } = "num_";

        /// <summary>
        /// 平台下注生肖输入域前缀 (如 sx_zh)
        /// </summary>
        public string ZodiacInputPrefix { get; set; } = "sx_";

        /// <summary>
        /// 使用模拟点击而不是直接设置值
        /// </summary>
        public bool UseClickSimulation { get; set; } = true;

        /// <summary>
        /// 开奖间隔时长(分钟)
        /// </summary>
        public int DrawIntervalMinutes { get; set; } = 5;

        /// <summary>
        /// 下注关闭倒计时(秒) (开奖前多少秒停止下注)
        /// </summary>
        public int BettingAdvanceSeconds { get; set; } = 60;
    }
}
