/*
 * Defines three integer access codes, with zero meaning no access method.
 */
#pragma warning disable CS1591

namespace GalvoTix {
    public enum ACCESSTYPE : int
    {
        USE_NONE = 0,
        USE_DIRECT_BDE = 1,
        USE_SHARED_MEMORY = 2
    }
}
#pragma warning restore CS1591
