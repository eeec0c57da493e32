/*
 * Holds the mapper's on/off switch and timing settings, and Enabled defaults to false because bool
 * properties start unset.
 */
namespace Connector.Service.config
{
    public class MapperOptions
    {
        public bool Enabled { get; set; }
        public int Interval { get; set; } = 300;
        public int DelayBeforeFirstRun { get; set; } = 5;
    }
}
