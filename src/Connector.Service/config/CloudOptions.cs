/*
 * Holds an optional cloud endpoint address, and Uri stays null until something assigns it.
 */
namespace Connector.Service.config
{
    public class CloudOptions
    {
        public Uri? Uri { get; set; }
    }
}
