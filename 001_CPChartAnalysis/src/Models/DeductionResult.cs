/*
 * Holds one forecast record for an issue and keeps its per-token hit flags in step with the drawn
 * result for data binding. Setting ActualResult or ExcludedTeXiaoCsv runs SyncDetailedItems. That
 * method parses the draw into a special number and zodiac plus the regular numbers, their zodiacs
 * and last digits. It then rebuilds the TeXiao, Tema, Pingxiao and Pingwei item lists and their
 * category flags, which combine into IsHit and, through it, HitStatusText and HitColor. Plain text
 * properties such as TeXiao, Tema, Pingxiao and Pingwei raise no events, so their item lists only
 * reflect a change after SyncDetailedItems runs again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;

namespace CP_ChartAnalysis.Models
{
    /// <summary>
    /// 研判结果模型
    /// </summary>
    public class DeductionResult : INotifyPropertyChanged
    {
        /// <summary>
        /// 唯一识别码 (GUID)
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// 预报期号
        /// </summary>
        public string IssueNumber { get; set; } = string.Empty;

        /// <summary>
        /// 彩种类型 (加拿大W28/加州W28)
        /// </summary>
        public string LotteryType { get; set; } = string.Empty;

        /// <summary>
        /// 研判状态 (Processing/Completed)
        /// </summary>
        public string Status { get; set; } = string.Empty;

        /// <summary>
        /// 开启/研判时间
        /// </summary>
        public DateTime DeductionTime { get; set; } = DateTime.Now;

        /// <summary>
        /// 记录创建时间
        /// </summary>
        public DateTime CreateTime { get; set; } = DateTime.Now;

        /// <summary>
        /// 评肖
        /// </summary>
        public string Pingxiao { get; set; } = string.Empty;

        /// <summary>
        /// 评尾
        /// </summary>
        public string Pingwei { get; set; } = string.Empty;

        /// <summary>
        /// 特肖
        /// </summary>
        public string TeXiao { get; set; } = string.Empty;

        /// <summary>
        /// Backing field for the cut list; the setter returns early on an equal value, so
        /// notifications and the resync run only on a real change.
        /// </summary>
        private string _excludedTeXiaoCsv = string.Empty;

        /// <summary>
        /// 本期过滤汇总「砍x释义」剔除的特肖目标（逗号分隔，不含「肖」）。
        /// </summary>
        public string ExcludedTeXiaoCsv
        {
            get => _excludedTeXiaoCsv;
            set
            {
                if (_excludedTeXiaoCsv == value)
                    return;
                _excludedTeXiaoCsv = value;
                OnPropertyChanged(nameof(ExcludedTeXiaoCsv));
                OnPropertyChanged(nameof(ExcludedTeXiaoDisplay));
                // Resync is needed because the excluded set decides each TeXiao item's
                // IsCutExcluded flag and whether an unmatched zodiac counts as missed.
                SyncDetailedItems();
            }
        }

        /// <summary>
        /// The source label only feeds the display text, so its setter notifies but does not resync
        /// the items.
        /// </summary>
        private string _excludedTeXiaoSource = string.Empty;

        /// <summary>
        /// ExcludedTeXiaoSource 来源（推荐/特码/终合 等）。
        /// </summary>
        public string ExcludedTeXiaoSource
        {
            get => _excludedTeXiaoSource;
            set
            {
                if (_excludedTeXiaoSource == value)
                    return;
                _excludedTeXiaoSource = value;
                OnPropertyChanged(nameof(ExcludedTeXiaoSource));
                OnPropertyChanged(nameof(ExcludedTeXiaoDisplay));
            }
        }

        /// <summary>
        /// 特码按每行 10 个分行显示。
        /// </summary>
        public string TemaDisplayLines => FormatCommaTokensPerLines(Tema, 10);

        /// <summary>
        /// 推荐文本中较长的号码串按每行 10 个分行显示。
        /// </summary>
        public string RecommendationDisplayLines => ReflowLongCommaNumberRuns(Recommendation, 10);

        /// <summary>
        /// 特码
        /// </summary>
        public string Tema { get; set; } = string.Empty;

        /// <summary>
        /// 研判推荐 (特码推荐/汇总等)
        /// </summary>
        public string Recommendation { get; set; } = string.Empty;

        /// <summary>
        /// 研判汇总
        /// </summary>
        public string Summary { get; set; } = string.Empty;

        /// <summary>
        /// 详细分析报告
        /// </summary>
        public string AnalysisReport { get; set; } = string.Empty;

        /// <summary>
        /// 灵魂特肖
        /// </summary>
        private string _soulZodiac = string.Empty;
        /// <summary>
        /// Unlike the cut-list setters, this setter notifies even when the value is unchanged.
        /// </summary>
        public string SoulZodiac
        {
            get => _soulZodiac;
            set
            {
                _soulZodiac = value;
                OnPropertyChanged(nameof(SoulZodiac));
            }
        }

        /// <summary>
        /// 灵魂数字
        /// </summary>
        private string _soulCode = string.Empty;
        public string SoulCode
        {
            get => _soulCode;
            set
            {
                _soulCode = value;
                OnPropertyChanged(nameof(SoulCode));
            }
        }

        /// <summary>
        /// Expanded state for the recommendation panel; only a real change raises a notification.
        /// </summary>
        private bool _isRecommendationExpanded = false;
        public bool IsRecommendationExpanded
        {
            get => _isRecommendationExpanded;
            set
            {
                if (_isRecommendationExpanded != value)
                {
                    _isRecommendationExpanded = value;
                    OnPropertyChanged(nameof(IsRecommendationExpanded));
                }
            }
        }

        /// <summary>
        /// Created lazily on first access and reused afterwards; each execution flips
        /// IsRecommendationExpanded, which notifies through its setter.
        /// </summary>
        private ICommand? _toggleRecommendationCommand;
        public ICommand ToggleRecommendationCommand => 
            _toggleRecommendationCommand ??= new RelayCommand(() => { IsRecommendationExpanded = !IsRecommendationExpanded; });

        /// <summary>
        /// 行动建议
        /// </summary>
        public List<string> ActionSuggestions { get; set; } = new List<string>();

        /// <summary>
        /// 核心命中详情
        /// </summary>
        public string HitDetails { get; set; } = string.Empty;

        /// <summary>
        /// 特肖是否命中（null=待开奖）
        /// </summary>
        private bool? _teXiaoHit = null;
        /// <summary>
        /// Also notifies TeXiaoMissed, since that property is derived from this one and has no
        /// setter of its own.
        /// </summary>
        public bool? TeXiaoHit
        {
            get => _teXiaoHit;
            set
            {
                _teXiaoHit = value;
                OnPropertyChanged(nameof(TeXiaoHit));
                OnPropertyChanged(nameof(TeXiaoMissed));
            }
        }

        /// <summary>
        /// True only for an explicit false, so a pending (null) state shows as neither hit nor
        /// missed.
        /// </summary>
        public bool TeXiaoMissed => TeXiaoHit == false;

        /// <summary>
        /// 评肖是否命中（null=待开奖）
        /// </summary>
        private bool? _pingxiaoHit = null;
        public bool? PingxiaoHit
        {
            get => _pingxiaoHit;
            set
            {
                _pingxiaoHit = value;
                OnPropertyChanged(nameof(PingxiaoHit));
                OnPropertyChanged(nameof(PingxiaoMissed));
            }
        }

        public bool PingxiaoMissed => PingxiaoHit == false;

        /// <summary>
        /// 评尾是否命中（null=待开奖）
        /// </summary>
        private bool? _pingweiHit = null;
        public bool? PingweiHit
        {
            get => _pingweiHit;
            set
            {
                _pingweiHit = value;
                OnPropertyChanged(nameof(PingweiHit));
                OnPropertyChanged(nameof(PingweiMissed));
            }
        }

        public bool PingweiMissed => PingweiHit == false;

        /// <summary>
        /// 特码是否命中（null=待开奖）
        /// </summary>
        private bool? _temaHit = null;
        public bool? TemaHit
        {
            get => _temaHit;
            set
            {
                _temaHit = value;
                OnPropertyChanged(nameof(TemaHit));
                OnPropertyChanged(nameof(TemaMissed));
            }
        }

        public bool TemaMissed => TemaHit == false;

        /// <summary>
        /// 命中状态（null=待开奖，后续开奖更新）
        /// </summary>
        private bool? _isHit = null;
        /// <summary>
        /// Overall hit state; a real change also notifies HitStatusText and HitColor, which read
        /// it. SyncDetailedItems writes the backing field directly and raises these notifications
        /// itself.
        /// </summary>
        public bool? IsHit
        {
            get => _isHit;
            set
            {
                if (_isHit != value)
                {
                    _isHit = value;
                    OnPropertyChanged(nameof(IsHit));
                    OnPropertyChanged(nameof(HitStatusText));
                    OnPropertyChanged(nameof(HitColor));
                }
            }
        }

        private string _actualResult = string.Empty;
        /// <summary>
        /// 开奖结果开奖号码
        /// </summary>
        public string ActualResult
        {
            get => _actualResult;
            set
            {
                if (_actualResult == value) return;
                // A null assignment is stored as an empty string, so the rest of the class can
                // treat "no result" as an empty string.
                _actualResult = value ?? string.Empty;
                OnPropertyChanged(nameof(ActualResult));
                // A new draw result changes every item's hit and miss flags, so the lists are
                // rebuilt here.
                SyncDetailedItems();
            }
        }

        #region Single Hit Statuses

        /// <summary>
        /// Re-entry guard: SyncDetailedItems raises many PropertyChanged events, and a handler that
        /// sets ActualResult or ExcludedTeXiaoCsv during them would otherwise start a nested sync.
        /// </summary>
        private bool _isSyncing = false;

        /// <summary>
        /// Recomputes every item list and category flag from the current text fields and
        /// ActualResult; callable directly after changing TeXiao, Tema, Pingxiao or Pingwei.
        /// </summary>
        public void SyncDetailedItems()
        {
            if (_isSyncing) return;
            _isSyncing = true;
            try
            {                if (Status == "Processing" && !string.IsNullOrEmpty(ActualResult))
                {
                    // A record still marked Processing is moved to Completed as soon as a result
                    // exists, so HitStatusText stops showing the in-progress text.
                    Status = "Completed";
                    OnPropertyChanged(nameof(HitStatusText));
                }

            // Prefers the CSV; when it yields nothing, falls back to the IsCutExcluded flags on
            // the current TeXiao items so earlier cut marks survive a resync.
            var excludedSet = ParseExcludedTeXiaoSet(ExcludedTeXiaoCsv);
            if (excludedSet.Count == 0)
            {
                foreach (var x in ResolveExcludedFromExistingItems())
                    excludedSet.Add(x);
            }

            string actualTeXiao = "";
            string actualTeShu = "";
            var actualTailNums = new HashSet<string>();
            var actualTeXiaos = new HashSet<string>();
            var actualEndTails = new HashSet<string>();

            bool hasResult = !string.IsNullOrEmpty(ActualResult);
            if (hasResult)
            {
                // Turns "+" into a separator before splitting; for example "03鼠 15龙 22牛 08狗 41猪
                // 30马 +特49蛇" yields seven tokens.
                var parts = ActualResult.Replace("+", " ").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // With fewer than seven tokens nothing is parsed, but hasResult stays true, so
                // every item below that is not cut-excluded is marked missed.
                if (parts.Length >= 7)
                {
                    for (int i = 0; i < parts.Length; i++)
                    {
                        string clean = parts[i].Replace("特", "").Trim();
                        // Takes the first one- or two-digit run and the first CJK ideograph of the
                        // token; the number is padded so "7" becomes "07" to match padded forecast
                        // values.
                        var digitMatch = Regex.Match(clean, @"(\d{1,2})");
                        var zodiacMatch = Regex.Match(clean, @"([\u4e00-\u9fa5])");

                        string num = digitMatch.Success ? digitMatch.Groups[1].Value.PadLeft(2, '0') : "";
                        string zod = zodiacMatch.Success ? zodiacMatch.Groups[1].Value : "";

                        // The last token, or any token containing 特, supplies the special number
                        // and zodiac; a later such token overwrites an earlier one. In the
                        // example, "特49蛇" gives special number "49" and zodiac "蛇".
                        if (i == parts.Length - 1 || parts[i].Contains("特"))
                        {
                            actualTeXiao = zod;
                            actualTeShu = num;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(num))
                            {
                                // Only regular (non-special) tokens feed these sets; "15龙" adds
                                // "15" to the numbers, "5" to the last digits and "龙" to the
                                // zodiacs.
                                actualTailNums.Add(num);
                                if (int.TryParse(num, out int val))
                                    actualEndTails.Add((val % 10).ToString());
                            }
                            if (!string.IsNullOrEmpty(zod))
                                actualTeXiaos.Add(zod);
                        }
                    }
                }
            }

            var newTeXiaoItems = new List<DeductionItem>();
            // Accepts both ASCII and full-width commas and strips the 肖 suffix, so "猴肖" compares
            // equal to the parsed zodiac "猴".
            var rawTeX = (TeXiao ?? "").Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries)
                         .Select(x => x.Trim().Replace("肖", ""))
                         .ToList();

            foreach (var raw in rawTeX)
            {
                // A hit needs a parsed special zodiac; an excluded zodiac that is not hit is
                // marked neither hit nor missed, leaving it neutral in the UI.
                bool isHit = hasResult && !string.IsNullOrEmpty(actualTeXiao) && raw == actualTeXiao;
                bool isMissed = hasResult && !isHit && !excludedSet.Contains(raw);
                newTeXiaoItems.Add(new DeductionItem
                {
                    Value = raw,
                    IsHit = isHit,
                    IsMissed = isMissed,
                    IsCutExcluded = excludedSet.Contains(raw)
                });
            }
            // The list is replaced only when some value or flag differs, so bound views are not
            // refreshed when nothing changed.
            if (!AreItemListsEqual(TeXiaoItems, newTeXiaoItems)) TeXiaoItems = newTeXiaoItems;
            // Null while no result exists; otherwise true when any TeXiao item hit, and false for
            // an empty TeXiao list.
            TeXiaoHit = hasResult ? newTeXiaoItems.Any(i => i.IsHit) : null;

            var newTemaItems = new List<DeductionItem>();
            // Forecast numbers are padded to two digits so "7" matches the parsed special number
            // "07".
            foreach (var val in (Tema ?? "").Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim().PadLeft(2, '0')))
            {
                bool isHit = hasResult && !string.IsNullOrEmpty(actualTeShu) && val == actualTeShu;
                bool isMissed = hasResult && !isHit;
                newTemaItems.Add(new DeductionItem { Value = val, IsHit = isHit, IsMissed = isMissed });
            }
            if (!AreItemListsEqual(TemaItems, newTemaItems)) TemaItems = newTemaItems;
            TemaHit = hasResult ? newTemaItems.Any(i => i.IsHit) : null;

            var newPingxiaoItems = new List<DeductionItem>();
            foreach (var val in (Pingxiao ?? "").Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim().Replace("肖", "")))
            {
                // A value hits if it is a zodiac among the regular numbers, or if it ends in 尾 and
                // its digit is a regular last digit: "5尾" hits when 15 is drawn. The special
                // number's zodiac does not count.
                bool isHit = hasResult && (actualTeXiaos.Contains(val) || (val.EndsWith("尾") && actualEndTails.Contains(val.Replace("尾", ""))));
                bool isMissed = hasResult && !isHit;
                newPingxiaoItems.Add(new DeductionItem { Value = val, IsHit = isHit, IsMissed = isMissed });
            }
            if (!AreItemListsEqual(PingxiaoItems, newPingxiaoItems)) PingxiaoItems = newPingxiaoItems;
            PingxiaoHit = hasResult ? newPingxiaoItems.Any(i => i.IsHit) : null;

            var newPingweiItems = new List<DeductionItem>();
            // Strips 尾 for matching and appends it again for display, so "3" and "3尾" both become
            // the item "3尾".
            foreach (var val in (Pingwei ?? "").Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim().Replace("尾", "")))
            {
                // Only the regular numbers' last digits count; the special number's tail is
                // ignored.
                bool isHit = hasResult && actualEndTails.Contains(val);
                bool isMissed = hasResult && !isHit;
                newPingweiItems.Add(new DeductionItem { Value = val + "尾", IsHit = isHit, IsMissed = isMissed });
            }
            if (!AreItemListsEqual(PingweiItems, newPingweiItems)) PingweiItems = newPingweiItems;
            PingweiHit = hasResult ? newPingweiItems.Any(i => i.IsHit) : null;

            // 任一项命中即为命中
            if (hasResult)
            {
                // Any single category hit makes the whole record a hit. The field is written
                // directly, bypassing the setter's equality check, and the notification below is
                // always raised.
                _isHit = TeXiaoHit == true || PingxiaoHit == true || PingweiHit == true || TemaHit == true;
            }
            else
            {
                _isHit = null;
            }

            // 批量通知 UI 更新
            OnPropertyChanged(nameof(IsHit));
            // Raised unconditionally because the direct field write above skipped the setter's
            // notifications.
            OnPropertyChanged(nameof(HitStatusText));
            OnPropertyChanged(nameof(HitColor));
            OnPropertyChanged(nameof(TeXiaoHit));
            OnPropertyChanged(nameof(TeXiaoMissed));
            OnPropertyChanged(nameof(TemaHit));
            OnPropertyChanged(nameof(TemaMissed));
            OnPropertyChanged(nameof(PingxiaoHit));
            OnPropertyChanged(nameof(PingxiaoMissed));
            OnPropertyChanged(nameof(PingweiHit));
            OnPropertyChanged(nameof(PingweiMissed));
            }
            finally
            {
                // Runs even if parsing throws, so a failed sync does not block every later one.
                _isSyncing = false;
            }
        }

        #endregion

        /// <summary>
        /// 命中状态文字描述
        /// </summary>
        public string HitStatusText
        {
            get
            {
                // Processing takes precedence over any hit state; a null IsHit falls through to
                // the pending text.
                if (Status == "Processing") return "○ 研判中";
                if (IsHit == true) return "√ 命中";
                if (IsHit == false) return "× 挂了";
                return "○ 待开"; // 默认待开
            }
        }

        /// <summary>
        /// 命中状态颜色对应的十六进制值
        /// </summary>
        public string HitColor
        {
            get
            {
                // Only a hit gets the success colour; a miss and a pending record share the muted
                // colour.
                if (IsHit == true) return "#38D39F"; // success
                if (IsHit == false) return "#94A3B8"; // muted
                return "#94A3B8"; // muted 待开
            }
        }

        /// <summary>
        /// 显示标题 [预报期号：XXX期]
        /// </summary>
        public string DisplayTitle => $"预报期号: {IssueNumber}";

        /// <summary>
        /// 时间显示格式 [HH:mm:ss]
        /// </summary>
        public string DisplayTime => DeductionTime.ToString("HH:mm:ss");

        /// <summary>
        /// 砍除特肖展示，显示为 [砍：X；Y：]
        /// </summary>
        public string ExcludedTeXiaoDisplay
        {
            get
            {
                // Uses the same CSV-then-item-flags fallback as SyncDetailedItems. For the set {鼠,
                // 牛} the result is "砍：鼠；牛：" with a trailing colon; an empty set gives an empty
                // string.
                var set = ParseExcludedTeXiaoSet(ExcludedTeXiaoCsv);
                if (set.Count == 0)
                    set = ResolveExcludedFromExistingItems();
                if (set.Count == 0) return string.Empty;
                var joined = "砍：" + string.Join("；", set);
                if (set.Count > 0) joined += "：";
                return joined;
            }
        }

        /// <summary>
        /// Each of these list setters notifies unconditionally; SyncDetailedItems calls them only
        /// when AreItemListsEqual reports a difference.
        /// </summary>
        public List<DeductionItem> PingxiaoItems
        {
            get => _pingxiaoItems;
            set { _pingxiaoItems = value; OnPropertyChanged(nameof(PingxiaoItems)); }
        }

        /// <summary>
        /// Also notifies HasTeXiao and HasNoTeXiao, which are computed from this list.
        /// </summary>
        public List<DeductionItem> TeXiaoItems
        {
            get => _teXiaoItems;
            set
            {
                _teXiaoItems = value;
                OnPropertyChanged(nameof(TeXiaoItems));
                OnPropertyChanged(nameof(HasTeXiao));
                OnPropertyChanged(nameof(HasNoTeXiao));
            }
        }

        /// <summary>能被可视化药丸渲染为正常生肖项目 vs 砍杀免杀提示</summary>
        public bool HasTeXiao => _teXiaoItems != null && _teXiaoItems.Count > 0;
        /// <summary>
        /// Lets bindings switch between the zodiac pills and the cut or exempt hint without a value
        /// converter.
        /// </summary>
        public bool HasNoTeXiao => !HasTeXiao;

        public List<DeductionItem> TemaItems
        {
            get => _temaItems;
            set { _temaItems = value; OnPropertyChanged(nameof(TemaItems)); }
        }

        public List<DeductionItem> PingweiItems
        {
            get => _pingweiItems;
            set { _pingweiItems = value; OnPropertyChanged(nameof(PingweiItems)); }
        }

        /// <summary>
        /// Every list starts empty rather than null, so HasTeXiao starts false and the loops over
        /// items need no null check.
        /// </summary>
        private List<DeductionItem> _pingxiaoItems = new();
        private List<DeductionItem> _teXiaoItems = new();
        private List<DeductionItem> _temaItems = new();
        private List<DeductionItem> _pingweiItems = new();

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call lets the many notifications in SyncDetailedItems run
            // safely when nothing is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// 逐项比较两个列表的值与命中状态
        /// </summary>
        private bool AreItemListsEqual(List<DeductionItem>? list1, List<DeductionItem>? list2)
        {
            // Order-sensitive comparison of all four item fields; two null lists count as equal
            // and one null list as different.
            if (list1 == null && list2 == null) return true;
            if (list1 == null || list2 == null) return false;
            if (list1.Count != list2.Count) return false;
            for (int i = 0; i < list1.Count; i++)
            {
                if (list1[i].Value != list2[i].Value ||
                    list1[i].IsHit != list2[i].IsHit ||
                    list1[i].IsMissed != list2[i].IsMissed ||
                    list1[i].IsCutExcluded != list2[i].IsCutExcluded)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Splits on ASCII or full-width commas, spaces and tabs and strips 肖, so "鼠肖, 牛" gives {鼠,
        /// 牛}; duplicates collapse, and null or blank input gives an empty set.
        /// </summary>
        private static HashSet<string> ParseExcludedTeXiaoSet(string? csv)
        {
            var set = new HashSet<string>();
            if (string.IsNullOrWhiteSpace(csv)) return set;
            foreach (var p in csv.Split(new[] { ',', '，', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var x = p.Trim().Replace("肖", "");
                if (x.Length > 0) set.Add(x);
            }
            return set;
        }

        private static string FormatCommaTokensPerLines(string? raw, int perLine)
        {
            // A non-positive width falls back to 10. Blank input returns trimmed text, or an empty
            // string for null.
            if (perLine < 1) perLine = 10;
            if (string.IsNullOrWhiteSpace(raw))
                return raw?.Trim() ?? string.Empty;

            // All-digit tokens are padded to two digits and other tokens kept as they are; 23
            // numbers with width 10 become lines of 10, 10 and 3 joined by "\n".
            var tokens = raw.Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .Select(p => p.All(char.IsDigit) ? p.PadLeft(2, '0') : p)
                .ToList();

            // Input made only of separators, such as ",,,", yields no tokens and is returned
            // trimmed unchanged.
            if (tokens.Count == 0)
                return raw.Trim();

            var lines = new List<string>();
            for (int i = 0; i < tokens.Count; i += perLine)
                lines.Add(string.Join(", ", tokens.Skip(i).Take(perLine)));
            return string.Join("\n", lines);
        }

        private static string ReflowLongCommaNumberRuns(string? text, int perLine)
        {
            if (perLine < 1) perLine = 10;
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            // Matches runs of at least 11 one- or two-digit numbers separated by commas,
            // full-width commas or 、, not touching other digits; shorter runs and surrounding text
            // are left as they are.
            return Regex.Replace(text, @"(?<!\d)(?:\d{1,2})(?:\s*[,，、]\s*\d{1,2}){10,}(?!\d)", m =>
            {
                // Each run is rewritten with padded numbers and ", " separators; 11 numbers with
                // width 10 become a line of 10 and a line of 1.
                var nums = Regex.Matches(m.Value, @"\d{1,2}").Select(x => x.Value.PadLeft(2, '0')).ToList();
                if (nums.Count <= perLine)
                    return string.Join(", ", nums);
                var parts = new List<string>();
                int i = 0;
                while (i < nums.Count)
                {
                    parts.Add(string.Join(", ", nums.Skip(i).Take(perLine)));
                    i += perLine;
                }
                return string.Join("\n", parts);
            });
        }

        /// <summary>
        /// Recovers the cut zodiacs from IsCutExcluded flags on the current TeXiao items, stripping
        /// 肖 and skipping blanks; gives an empty set when none are flagged.
        /// </summary>
        private HashSet<string> ResolveExcludedFromExistingItems()
        {
            var set = new HashSet<string>();
            if (_teXiaoItems != null)
            {
                foreach (var item in _teXiaoItems.Where(i => i.IsCutExcluded))
                {
                    var v = item.Value?.Trim().Replace("肖", "");
                    if (!string.IsNullOrWhiteSpace(v)) set.Add(v);
                }
            }
            return set;
        }
    }
}
