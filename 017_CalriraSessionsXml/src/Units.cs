// Sessions.cs imports this namespace from an older layout in which units had their own
// namespace; nothing in it is used, so it is declared empty.
namespace Calrira.Units
{
}
