/*
 * Three options for showing wins: bar, corners, or off.
 */
namespace MatchTarget
{
    internal enum WinDisplay { Bar, Corners, Off }
}
