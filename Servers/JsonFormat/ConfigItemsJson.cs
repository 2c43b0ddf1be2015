/*
 * An abstract base with no members, so subclasses inherit nothing from it.
 */
namespace SensorHub.Servers.JsonFormat
{
    public abstract class ConfigItemsJson
    {
    
    }
}
