/*
 * Two priority levels; Normal is the default value, zero.
 */
namespace Barrage.Collector;

public enum EventPriority
{
    Normal,
    Critical
}
