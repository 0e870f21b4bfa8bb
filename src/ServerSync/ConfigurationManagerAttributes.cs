/*
 * Holds one nullable ReadOnly setting flag, which starts out false.
 */
using JetBrains.Annotations;

namespace ServerSync;

internal class ConfigurationManagerAttributes
{
    [UsedImplicitly] public bool? ReadOnly = false;
}
