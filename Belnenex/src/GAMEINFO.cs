// Named by HaloInfiniteStats' using directive; nothing is taken from it.
namespace GAMEINFO
{
}
