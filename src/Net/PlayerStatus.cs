/*
 * Enumerates player states, each stored as a single byte value.
 */
namespace TelreDex.Core.Net;

public enum PlayerStatus : byte
{
    Menu = 0,
    Driving = 1,
    Paused = 2,
    Replay = 3,
    Box = 4,
}
