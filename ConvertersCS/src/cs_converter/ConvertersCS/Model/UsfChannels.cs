/*
 * Holds the eight soft-channel accumulators of one ralnevan-file. FromHeader builds them from the
 * header with their frequencies and unit labels, and the indexer reaches them by channel number 1
 * to 8.
 */
using FileReaderNET.RALNEVAN;
using BrabeLio.Protocol;

namespace ConvertersCS.Model;

/// <summary>
/// USF soft-channel containers.
/// </summary>
public sealed class UsfChannels
{
    public UsfSoftChannel? Ch1 { get; private set; }
    public UsfSoftChannel? Ch2 { get; private set; }
    public UsfSoftChannel? Ch3 { get; private set; }
    public UsfSoftChannel? Ch4 { get; private set; }
    public UsfSoftChannel? Ch5 { get; private set; }
    public UsfSoftChannel? Ch6 { get; private set; }
    public UsfSoftChannel? Ch7 { get; private set; }
    public UsfSoftChannel? Ch8 { get; private set; }

    /// <summary>
    /// Numbers outside 1..8 throw; the null-forgiving reads rely on FromHeader setting all eight
    /// channels.
    /// </summary>
    public UsfSoftChannel this[int channelId] => channelId switch
    {
        1 => Ch1!,
        2 => Ch2!,
        3 => Ch3!,
        4 => Ch4!,
        5 => Ch5!,
        6 => Ch6!,
        7 => Ch7!,
        8 => Ch8!,
        _ => throw new ArgumentOutOfRangeException(nameof(channelId)),
    };

    public static UsfChannels FromHeader(Header header)
    {
        var specs = header.RxTxSpecs;
        double f = specs.TxSignal_Base_Frequency;
        string currentUnit = FormatCurrentUnit(specs.TxCoil_Gain);
        // An unrecognised coil gain is labelled "X", as FormatCurrentUnit does for the current.
        string dbdtUnit = specs.RxCoil_Gain switch
        {
            1 or 2 => "pV/A/m²",
            3 => "nV/A/m²",
            12 or 13 => "fT/s",
            _ => "X",
        };

        var ch = specs.TxSignal_Channel;
        bool txA = ch == ProtocolRxTxSpecs.TxSignalChnl_A || ch == ProtocolRxTxSpecs.TxSignalChnl_A_B;
        bool txB = ch == ProtocolRxTxSpecs.TxSignalChnl_B || ch == ProtocolRxTxSpecs.TxSignalChnl_A_B;

        // Channels 1 and 4 (5 and 8 on B) get the base frequency when their hard channel transmits
        // and half of it otherwise; channels 2 and 3 (6 and 7) get the reverse. With f = 10 and Tx
        // on A only: Ch1 10, Ch2 5, Ch3 5, Ch4 10, Ch5 5, Ch6 10, Ch7 10, Ch8 5.
        return new UsfChannels
        {
            Ch1 = new UsfSoftChannel(1, txA ? f : f / 2.0, currentUnit, dbdtUnit),
            Ch2 = new UsfSoftChannel(2, txA ? f / 2.0 : f, currentUnit, dbdtUnit),
            Ch3 = new UsfSoftChannel(3, txA ? f / 2.0 : f, currentUnit, dbdtUnit),
            Ch4 = new UsfSoftChannel(4, txA ? f : f / 2.0, currentUnit, dbdtUnit),
            Ch5 = new UsfSoftChannel(5, txB ? f : f / 2.0, currentUnit, dbdtUnit),
            Ch6 = new UsfSoftChannel(6, txB ? f / 2.0 : f, currentUnit, dbdtUnit),
            Ch7 = new UsfSoftChannel(7, txB ? f / 2.0 : f, currentUnit, dbdtUnit),
            Ch8 = new UsfSoftChannel(8, txB ? f : f / 2.0, currentUnit, dbdtUnit),
        };
    }

    private static string FormatCurrentUnit(int txCoilGain) => txCoilGain switch
    {
        10 => "A",
        100 => "1/10 A",
        1000 => "1/100 A",
        _ => "X",
    };
}
