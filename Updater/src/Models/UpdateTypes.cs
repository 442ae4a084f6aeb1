/*
 * Selects how an update run checks files: Quick or Full.
 */
namespace Updater.Models
{
    public enum UpdateTypes
    {
        Quick,
        Full
    }
}
