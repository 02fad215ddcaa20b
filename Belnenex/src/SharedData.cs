/// <summary>
/// Named by upgrade.cs' using directive; nothing is shared through it.
/// </summary>
internal static class SharedData
{
}
