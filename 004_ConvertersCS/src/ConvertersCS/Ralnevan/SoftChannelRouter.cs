using FileReaderNET.RALNEVAN;

namespace ConvertersCS.Ralnevan;

public static class SoftChannelRouter
{
    public static SoftChannel Route(Datastack.ChannelID channel, bool highMoment, bool txOn)
    {
        if (channel == Datastack.ChannelID.Ch1)
        {
            if (!highMoment) return txOn ? SoftChannel.Ch1 : SoftChannel.Ch3;
            return txOn ? SoftChannel.Ch2 : SoftChannel.Ch4;
        }
        if (!highMoment) return txOn ? SoftChannel.Ch5 : SoftChannel.Ch7;
        return txOn ? SoftChannel.Ch6 : SoftChannel.Ch8;
    }
}
