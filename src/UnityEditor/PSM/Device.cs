/*
 * Wraps one attached device's id and reads its serial from the device tool on first use.
 */
namespace UnityEditor.PSM
{
    /// <summary>
    /// One attached device, known by the id that PsmDeviceTool.Devices lists.
    /// </summary>
    internal class Device
    {
        string m_Serial;

        public Device(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }

        public string Serial
        {
            get
            {
                // Cached after the first successful read; a failing tool run throws and caches
                // nothing, so the next read tries again.
                if (m_Serial == null)
                    m_Serial = PsmDeviceTool.Run(new string[] { "-serial", Id }, null, "Unable to read the device serial", null).Trim();
                return m_Serial;
            }
        }

        public string Describe()
        {
            return "PSM device " + Id + " (serial " + Serial + ")";
        }
    }
}
