/*
 * Exposes an available-memory figure that is a stored, settable value and is not read from the
 * machine.
 */
namespace Microsoft.VisualBasic.Devices
{
    public class ComputerInfo
    {
        /// <summary>
        /// Starts at a fixed default until a caller assigns another value.
        /// </summary>
        public long AvailablePhysicalMemory { get; set; } = 1073741824L;

        public ComputerInfo()
        {
        }
    }
}
