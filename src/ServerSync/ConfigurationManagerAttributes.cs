/*
 * Holds a nullable ReadOnly setting that defaults to false.
 */
using JetBrains.Annotations;

namespace ServerSync;

internal class ConfigurationManagerAttributes
{
    [UsedImplicitly]
    public bool? ReadOnly = false;
}
