/// <summary>
/// Holds integer channel identifiers as compile-time constants numbered 0 through 22 with no gaps
/// or repeats. Because they are const, callers get the values copied in when they compile, so
/// renumbering one requires rebuilding every assembly that uses it.
/// </summary>
public static class Channels
{
    public const int UXState = 0;
    public const int SimEvents = 1;
    public const int SimCommands = 2;
    public const int Temp = 3;
    public const int Sound = 4;
    public const int Server = 5;
    public const int Warnings = 6;
    public const int Assets = 7;
    public const int Stats = 8;
    public const int UI = 9;
    public const int Combat = 10;
    public const int BattleSim = 11;
    public const int BuilderSim = 12;
    public const int Pathing = 13;
    public const int ProtoData = 14;
    public const int Codex = 15;
    public const int AI = 16;
    public const int Input = 17;
    public const int AITargeting = 18;
    public const int AIState = 19;
    public const int PathingVerbose = 20;
    public const int Sim = 21;
    public const int Abilities = 22;
}
