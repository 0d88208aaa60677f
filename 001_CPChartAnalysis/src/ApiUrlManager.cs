/*
 * Holds a settable shared instance; GetConfig ignores its argument and returns a new empty object.
 */
using Newtonsoft.Json;

namespace CP_ChartAnalysis
{
    public class ApiUrlManager
    {
        public static ApiUrlManager Instance { get; set; } = new ApiUrlManager();
        public object GetConfig(object p1) => new object();
    }
}
