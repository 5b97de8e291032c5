/*
 * Declares three plain enums used as option sets: log severity, audio sub-item pick modes, and
 * sub-item kinds.
 */
using UnityEngine;


public enum BFLogType
{
    Info,
    Warning,
    Error
};

public enum AudioPickSubItemMode
{
    Disabled,
    Random,
    RandomNotSameTwice,
    Sequence,
    SequenceWithRandomStart,
    AllSimultaneously,
    TwoSimultaneously,
    StartLoopSequenceWithFirst,
    RandomNotSameTwiceOddsEvens,
}

public enum AudioSubItemType
{
    Clip,
    Item
}
