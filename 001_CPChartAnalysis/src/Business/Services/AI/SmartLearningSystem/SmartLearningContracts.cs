/*
 * A status enum for training-data sync and two async contracts: an evolver started with a reason
 * string, and a synchronizer. Each returns a result object.
 */
using System.Threading.Tasks;

namespace CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem
{
    /// <summary>训练数据同步状态</summary>
    public enum SyncStatus { Idle, Uploading, Downloading, Completed, Failed }

    /// <summary>自动进化器</summary>
    public interface IAutoEvolver
    {
        Task<EvolutionResult> EvolveAsync(string reason);
    }

    /// <summary>训练数据同步器</summary>
    public interface IDataSynchronizer
    {
        Task<SyncResult> SyncTrainingDataAsync();
    }
}
