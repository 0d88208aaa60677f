/*
 * Keeps a single shared chat history: one current session saved as JSON after every change, plus
 * archived sessions saved as one JSON file each under an Archive folder. AddMessage appends a
 * message or updates an existing one, then rewrites the current-session file. CreateNewSession and
 * ClearCurrentSession archive a session that has messages and start an empty one. Read methods
 * take messages from the current session, from a cache of at most ten loaded archives, or from
 * disk. The public members that touch the session state, except GetAllSessionIds and
 * ExportSessionToFile, take the shared _lock; ExportSessionToFile gets its messages through
 * GetSessionMessages, which does.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using CP_ChartAnalysis.Models;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// AI聊天历史记录服务 - 核心组件
    /// 
    /// 功能：
    /// 1. 持久化保存每次对话（输入、响应、意图）
    /// 2. 支持按用户、时间范围检索
    /// 3. 为AI学习系统提供训练数据
    /// 4. 自动归档旧记录
    /// </summary>
    public class AIChatHistoryService
    {
        /// <summary>
        /// Lazy creates the instance on first access to Instance, so the constructor, and with it
        /// the directory setup and the session load, runs once per process.
        /// </summary>
        private static readonly Lazy<AIChatHistoryService> _lazy = new Lazy<AIChatHistoryService>(() => new AIChatHistoryService());
        public static AIChatHistoryService Instance => _lazy.Value;

        private readonly string _storageDirectory;
        private readonly string _currentSessionFile;
        private readonly string _historyArchiveDirectory;
        /// <summary>
        /// Guards _currentSession, _messageIdCounter and _loadedSessions. Methods that hold it call
        /// CreateNewSession, which takes it again; C# locks are reentrant, so this nesting does not
        /// block.
        /// </summary>
        private readonly object _lock = new object();

        // 当前会话
        private AIChatSession _currentSession = new AIChatSession();
        
        // 内存缓存的历史会话
        private Dictionary<string, AIChatSession> _loadedSessions;
        
        // 消息ID计数器
        private long _messageIdCounter;

        // 配置
        private const int MAX_MESSAGES_PER_SESSION = 1000;  // 单个会话最大消息数
        private const int MAX_SESSIONS_IN_MEMORY = 10;      // 内存中保存的会话数
        private const int ARCHIVE_DAYS = 30;                // 保留最近30天

        /// <summary>
        /// Private so that Instance is the only way to get the service.
        /// </summary>
        private AIChatHistoryService()
        {
            // Everything lives under the per-user local application data folder, in
            // Data\AIChatHistory, with archives in its Archive subfolder.
            _storageDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Data",
                "AIChatHistory"
            );
            _currentSessionFile = Path.Combine(_storageDirectory, "CurrentSession.json");
            _historyArchiveDirectory = Path.Combine(_storageDirectory, "Archive");
            _loadedSessions = new Dictionary<string, AIChatSession>();
            _messageIdCounter = 0;

            // Storage comes first so both directories exist before LoadCurrentSession or
            // CreateNewSession writes a file.
            InitializeStorage();
            LoadCurrentSession();
        }

        /// <summary>
        /// 初始化存储
        /// </summary>
        private void InitializeStorage()
        {
            try
            {
                if (!Directory.Exists(_storageDirectory))
                {
                    Directory.CreateDirectory(_storageDirectory);
                    LogHelper.LogInfo("[AI聊天历史] 存储目录已创建");
                }

                if (!Directory.Exists(_historyArchiveDirectory))
                {
                    Directory.CreateDirectory(_historyArchiveDirectory);
                }

                // 清理旧档案
                CleanupOldArchives();
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "[AI聊天历史] 初始化存储失败");
            }
        }

        /// <summary>
        /// 清理超过30天的旧档案
        /// </summary>
        private void CleanupOldArchives()
        {
            try
            {
                // Archives are judged by file creation time. With ARCHIVE_DAYS at 30, a file
                // created 31 days ago is deleted and one created 29 days ago is kept. This runs
                // only once, when the instance is built.
                var cutoffTime = DateTime.Now.AddDays(-ARCHIVE_DAYS);
                var oldFiles = Directory.GetFiles(_historyArchiveDirectory, "*.json");

                foreach (var file in oldFiles)
                {
                    var fileInfo = new FileInfo(file);
                    // A failure on one file jumps to the outer catch, so the files after it are
                    // not checked on that run.
                    if (fileInfo.CreationTime < cutoffTime)
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "[AI聊天历史] 清理旧归档失败");
            }
        }

        /// <summary>
        /// 加载当前会话
        /// </summary>
        private void LoadCurrentSession()
        {
            try
            {
                if (File.Exists(_currentSessionFile))
                {
                    var json = File.ReadAllText(_currentSessionFile);
                    // A file that deserializes to null falls back to an empty session rather than
                    // leaving the field null.
                    _currentSession = JsonConvert.DeserializeObject<AIChatSession>(json) ?? new AIChatSession();

                    if (_currentSession != null)
                    {
                        // Resumes ID numbering after the largest stored Id. If the saved messages
                        // have Ids 1 to 7, the next added message gets Id 8.
                        _messageIdCounter = _currentSession.Messages.Count > 0
                            ? _currentSession.Messages.Max(m => m.Id)
                            : 0;

                        LogHelper.LogInfo($"[AI聊天历史] 加载当前会话，消息数: {_currentSession.MessageCount}");
                    }
                }

                if (_currentSession == null)
                {
                    CreateNewSession();
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "[AI聊天历史] 加载当前会话失败");
                // On a read or parse failure the service still starts with a usable, freshly saved
                // empty session.
                CreateNewSession();
            }
        }

        /// <summary>
        /// 创建新会话
        /// </summary>
        public void CreateNewSession(string userId = "default")
        {
            lock (_lock)
            {
                // 保存当前会话
                if (_currentSession != null && _currentSession.MessageCount > 0)
                {
                    // An empty session is dropped rather than archived, so the archive holds only
                    // sessions with at least one message.
                    ArchiveSession(_currentSession);
                }

                _currentSession = new AIChatSession
                {
                    UserId = userId,
                    StartTime = DateTime.Now
                };

                // Message Ids restart at 1 in every new session, so Ids are unique only within one
                // session.
                _messageIdCounter = 0;
                SaveCurrentSession();

                LogHelper.LogInfo("[AI聊天历史] 创建新会话");
            }
        }

        /// <summary>
        /// 归档会话
        /// </summary>
        private void ArchiveSession(AIChatSession session)
        {
            try
            {
                session.EndTime = DateTime.Now;
                // The session id and start time go into the file name. GetSessionMessages and
                // GetAllSessionIds find archives by matching and splitting this name.
                var fileName = $"Session_{session.SessionId}_{session.StartTime:yyyyMMdd_HHmmss}.json";
                var filePath = Path.Combine(_historyArchiveDirectory, fileName);

                var json = JsonConvert.SerializeObject(session, Formatting.Indented);
                File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "[AI聊天历史] 归档会话失败");
            }
        }

        /// <summary>
        /// 保存当前会话
        /// </summary>
        private void SaveCurrentSession()
        {
            try
            {
                var json = JsonConvert.SerializeObject(_currentSession, Formatting.Indented);
                // The whole session is rewritten on every call, so saving takes longer as the
                // session grows.
                File.WriteAllText(_currentSessionFile, json);
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "[AI聊天历史] 保存当前会话失败");
            }
        }

        /// <summary>
        /// 添加一条对话记录
        /// </summary>
        public AIChatMessage AddMessage(string userId, string userInput, string botResponse, 
            string intent = null, double confidence = 0, string lotteryType = null, 
            string issueNumber = null, string latestDrawResult = null)
        {
            var perfWatch = System.Diagnostics.Stopwatch.StartNew();
            lock (_lock)
            {
                // 确保有活跃会话
                if (_currentSession == null)
                {
                    // Rolls over at MAX_MESSAGES_PER_SESSION. When the current session reaches
                    // 1000 messages it is archived and this message becomes the first of a new
                    // session.
                    CreateNewSession(userId);
                }

                // 检查是否需要创建新会话（消息过多）
                if (_currentSession != null && _currentSession.MessageCount >= MAX_MESSAGES_PER_SESSION)
                {
                    CreateNewSession(userId);
                }

            var session = _currentSession ?? throw new InvalidOperationException("[AI聊天历史] 当前会话未初始化");

                // 检查是否已存在相同期号的消息（同一期号不重复添加）
                AIChatMessage existingMessage = null;
                // A message counts as a repeat only when both lotteryType and latestDrawResult are
                // non-empty and an earlier message has the same two values. The issue number plays
                // no part in the match.
                if (!string.IsNullOrEmpty(lotteryType) && !string.IsNullOrEmpty(latestDrawResult))
                {
                    existingMessage = session.Messages.FirstOrDefault(m => 
                        m.LotteryType == lotteryType && 
                        m.LatestDrawResult == latestDrawResult);
                }

                // 如果已有相同期号的消息，则更新而不是添加新消息
                if (existingMessage != null)
                {
                    // An update overwrites the input, response, intent, confidence and time in
                    // place. Id, TurnNumber, IssueNumber and the two matched fields keep their
                    // earlier values.
                    existingMessage.UserInput = userInput;
                    existingMessage.BotResponse = botResponse;
                    existingMessage.Intent = intent ?? string.Empty;
                    existingMessage.Confidence = confidence;
                    existingMessage.Timestamp = DateTime.Now;
                    
                    SaveCurrentSession();
                    perfWatch.Stop();
                    LogHelper.LogInfo($"[AI聊天历史] 更新同期号消息 #{existingMessage.TurnNumber}");
                    return existingMessage;
                }

                // 创建新消息
                _messageIdCounter++;
                // TurnNumber is the message's position in the session, counted from 1. A session
                // with 4 messages gives the new one turn 5.
                var message = new AIChatMessage
                {
                    Id = _messageIdCounter,
                    UserId = userId,
                    TurnNumber = session.MessageCount + 1,
                    UserInput = userInput,
                    BotResponse = botResponse,
                    Intent = intent ?? string.Empty,
                    Confidence = confidence,
                    LotteryType = lotteryType ?? string.Empty,
                    IssueNumber = issueNumber ?? string.Empty,
                    LatestDrawResult = latestDrawResult ?? string.Empty,
                    Timestamp = DateTime.Now
                };

                session.Messages.Add(message);

                // 保存到磁盘
                SaveCurrentSession();
                perfWatch.Stop();
                
                // 性能警告
                if (perfWatch.ElapsedMilliseconds > 500)
                {
                    // The 500 ms warning measures the time spent under the lock, including the
                    // full rewrite of the session file.
                    LogHelper.LogWarning($"[AI聊天历史] 保存消息耗时过长: {perfWatch.ElapsedMilliseconds}ms");
                }
                
                LogHelper.LogInfo($"[AI聊天历史] 记录消息 #{message.TurnNumber}");

                return message;
            }
        }

        /// <summary>
        /// 获取最近N条对话
        /// </summary>
        public List<AIChatMessage> GetRecentMessages(string userId, int count = 50)
        {
            var perfWatch = System.Diagnostics.Stopwatch.StartNew();
            lock (_lock)
            {
                // Returns an empty list when the requested user is not the current session's
                // owner, even if archives hold that user's messages.
                if (_currentSession == null || _currentSession.UserId != userId)
                {
                    return new List<AIChatMessage>();
                }

                // Takes the newest count messages, then puts them back in oldest-first order. With
                // 60 messages and count 50, messages 11 to 60 come back in time order.
                var result = _currentSession.Messages
                    .OrderByDescending(m => m.Timestamp)
                    .Take(count)
                    .OrderBy(m => m.Timestamp)
                    .ToList();
                    
                perfWatch.Stop();
                LogHelper.LogInfo($"[AI聊天历史] 获取最近{result.Count}条消息，耗时: {perfWatch.ElapsedMilliseconds}ms");
                return result;
            }
        }

        /// <summary>
        /// 按会话ID获取整个会话
        /// </summary>
        public List<AIChatMessage> GetSessionMessages(string sessionId)
        {
            lock (_lock)
            {
                // 当前会话尚未归档，直接返回其消息
                if (_currentSession?.SessionId == sessionId) return _currentSession.Messages;

                // 优先从内存缓存获取
                if (_loadedSessions.ContainsKey(sessionId))
                {
                    return _loadedSessions[sessionId].Messages;
                }

                // 从磁盘加载
                var files = Directory.GetFiles(_historyArchiveDirectory, $"Session_{sessionId}_*.json");

                // When several archive files match the session id, only the first one in the
                // returned file list is read.
                if (files.Length > 0)
                {
                    var json = File.ReadAllText(files[0]);
                    var session = JsonConvert.DeserializeObject<AIChatSession>(json);

                    if (session == null)
                    {
                        return new List<AIChatMessage>();
                    }

                    // 缓存
                    if (_loadedSessions.Count >= MAX_SESSIONS_IN_MEMORY)
                    {
                        // 移除最旧的
                        var oldest = _loadedSessions.Keys.First();
                        // The cache keeps at most MAX_SESSIONS_IN_MEMORY (10) sessions. Before
                        // adding an eleventh, it removes whichever key the dictionary enumerates
                        // first.
                        _loadedSessions.Remove(oldest);
                    }

                    _loadedSessions[sessionId] = session;
                    return session.Messages;
                }

                return new List<AIChatMessage>();
            }
        }

        /// <summary>
        /// 获取所有会话列表
        /// </summary>
        public List<string> GetAllSessionIds()
        {
            var sessionIds = new List<string>();

            // 添加当前会话
            if (_currentSession != null)
            {
                sessionIds.Add(_currentSession.SessionId);
            }

            // 添加归档会话
            var archiveFiles = Directory.GetFiles(_historyArchiveDirectory, "Session_*.json");
            foreach (var file in archiveFiles)
            {
                var fileName = Path.GetFileNameWithoutExtension(file);
                // The id is the second part of the name split on underscores.
                // Session_X_yyyyMMdd_HHmmss gives X, as long as X itself contains no underscore.
                var parts = fileName.Split('_');
                if (parts.Length >= 2)
                {
                    sessionIds.Add(parts[1]);
                }
            }

            // Distinct drops the current session's id if an archive file for it also exists.
            return sessionIds.Distinct().ToList();
        }

        /// <summary>
        /// 获取当前会话
        /// </summary>
        public AIChatSession GetCurrentSession()
        {
            lock (_lock)
            {
                return _currentSession;
            }
        }

        /// <summary>
        /// 清空当前会话
        /// </summary>
        public void ClearCurrentSession()
        {
            lock (_lock)
            {
                if (_currentSession != null && _currentSession.MessageCount > 0)
                {
                    ArchiveSession(_currentSession);
                }
                // CreateNewSession repeats the archive step for a session that has messages. The
                // file name comes from the same id and start time, so it writes the same file
                // again.
                CreateNewSession(_currentSession?.UserId ?? "default");
                LogHelper.LogInfo("[AI聊天历史] 清空当前会话");
            }
        }

        /// <summary>
        /// 导出会话为指定格式
        /// </summary>
        public void ExportSessionToFile(string sessionId, string exportPath)
        {
            try
            {
                var messages = GetSessionMessages(sessionId);
                var json = JsonConvert.SerializeObject(new
                {
                    SessionId = sessionId,
                    ExportTime = DateTime.Now,
                    MessageCount = messages.Count,
                    Messages = messages
                }, Formatting.Indented);

                File.WriteAllText(exportPath, json);
                LogHelper.LogInfo($"[AI聊天历史] 导出会话成功: {exportPath}");
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "[AI聊天历史] 导出会话失败");
                // After logging, the exception is rethrown so the caller sees the failure.
                throw;
            }
        }

        /// <summary>
        /// 获取消息总数
        /// </summary>
        public int GetTotalMessageCount()
        {
            lock (_lock)
            {
                int count = _currentSession?.MessageCount ?? 0;

                // 加上归档会话的数量
                try
                {
                    // Reads and parses every archive file on each call. Any error ends the loop
                    // silently and returns the count gathered so far.
                    var archiveFiles = Directory.GetFiles(_historyArchiveDirectory, "Session_*.json");
                    foreach (var file in archiveFiles)
                    {
                        var archived = JsonConvert.DeserializeObject<AIChatSession>(File.ReadAllText(file));
                        count += archived?.MessageCount ?? 0;
                    }
                }
                catch
                {
                }

                return count;
            }
        }
    }
}
