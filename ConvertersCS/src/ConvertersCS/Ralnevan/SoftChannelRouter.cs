/*
 * Maps a hard channel, moment and transmitter state onto the soft-channel numbers used by
 * UsfChannels. Channel A gives 1–4 and any other gives 5–8. High moment takes the even slots, and
 * Tx off takes the noise slot two above its Tx-on partner.
 */
using FileReaderNET.RALNEVAN;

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
    public static SoftChannel Route(Datastack.ChannelID channel, bool highMoment, bool txOn)
    {
        if (channel == Datastack.ChannelID.A)
        {
            if (!highMoment) return txOn ? SoftChannel.Ch1 : SoftChannel.Ch3;
            return txOn ? SoftChannel.Ch2 : SoftChannel.Ch4;
        }
        if (!highMoment) return txOn ? SoftChannel.Ch5 : SoftChannel.Ch7;
        return txOn ? SoftChannel.Ch6 : SoftChannel.Ch8;
    }
}
