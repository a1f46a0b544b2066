/*
 * Boot modes; Independent is an alias of Standalone, so both equal 0.
 */
namespace Simulator
{
    enum BootMode
    {
        Standalone,
        Independent = Standalone,
        Related
    }
}
