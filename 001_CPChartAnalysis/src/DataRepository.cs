/*
 * Exposes a settable shared instance of a repository class that has only a parameterless
 * constructor.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;

namespace CP_ChartAnalysis
{
    public class DataRepository
    {
        public static DataRepository Instance { get; set; } = new DataRepository();
        public DataRepository() { }
    }
}
