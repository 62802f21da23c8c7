using FileReaderNET.RALNEVAN;
using ConvertersCS.Ralnevan;

namespace ConvertersCS.Ralnevan;

/// <summary>
/// Which soft-channel (1…8) a datastack record belongs to on a hard channel.
/// </summary>
public enum SoftChannel
{
    None = 0,
    Ch1 = 1,
    Ch2 = 2,
    Ch3 = 3,
    Ch4 = 4,
    Ch5 = 5,
    Ch6 = 6,
    Ch7 = 7,
    Ch8 = 8,
}

public static class SoftChannelRouter
{
    /// <param name="hardChannel">RALNEVAN datastack hard channel (None = not A/B)</param>
    /// <param name="highMoment">HighMoment flag</param>
    /// <param name="txOn">TxOn flag</param>
    public static SoftChannel Route(Datastack.ChannelID hardChannel, bool highMoment, bool txOn)
    {
        // Channel A maps to 1–4 and channel B to 5–8, in the same flag order: high moment with Tx
        // on, low moment with Tx on, high moment off, low moment off.
        if (hardChannel == Datastack.ChannelID.channelA)
        {
            if (highMoment && txOn) return SoftChannel.Ch1;
            if (!highMoment && txOn) return SoftChannel.Ch2;
            if (highMoment && !txOn) return SoftChannel.Ch3;
            if (!highMoment && !txOn) return SoftChannel.Ch4;
        }
        else if (hardChannel == Datastack.ChannelID.channelB)
        {
            if (highMoment && txOn) return SoftChannel.Ch5;
            if (!highMoment && txOn) return SoftChannel.Ch6;
            if (highMoment && !txOn) return SoftChannel.Ch7;
            if (!highMoment && !txOn) return SoftChannel.Ch8;
        }

        // The four flag cases cover every combination, so this is reached only for hard channels
        // other than A and B.
        return SoftChannel.None;
    }
}
