using CovertAction.Platform;

namespace CovertAction.Audio.Amiga;

/// <summary>
/// Sends each sound command to the Amiga effects where the current bank has a
/// cue for it, and to the card where it has none. Commands 0, 1, 37 and 38 go
/// to both.
/// </summary>
public sealed class AmigaEffectsRouter : ISoundDriver, IPcmSource
{
    private readonly AmigaEffectsDriver _amiga;
    private readonly ISoundDriver? _card;
    private readonly PcmMixer _mixer;

    public AmigaEffectsRouter(AmigaEffectsDriver amiga, ISoundDriver? card)
    {
        _amiga = amiga;
        _card = card;

        // The card's own output, where it has any, is mixed in beside the Amiga's.
        _mixer = _card is IPcmSource source
            ? new PcmMixer(amiga, source)
            : new PcmMixer(amiga);
    }

    /// <summary>The Amiga bank cues sound from; null plays nothing on the Amiga side.</summary>
    public AmigaBank? Bank { get => _amiga.Bank; set => _amiga.Bank = value; }

    public void PlaySound(int effect)
    {
        bool toAmiga = RoutedToAmiga(effect, out bool toCard);

        if (toAmiga)
        {
            _amiga.PlaySound(effect);
        }

        if (toCard)
        {
            // With no card, a command that has no Amiga cue is dropped.
            _card?.PlaySound(effect);
        }
    }

    public void PlaySound(int effect, int parameter)
    {
        bool toAmiga = RoutedToAmiga(effect, out bool toCard);

        if (toAmiga)
        {
            _amiga.PlaySound(effect, parameter);
        }

        if (toCard)
        {
            _card?.PlaySound(effect, parameter);
        }
    }

    public void PlaySound(int effect, int mode, int variant)
    {
        bool toAmiga = RoutedToAmiga(effect, out bool toCard);

        if (toAmiga)
        {
            _amiga.PlaySound(effect, mode, variant);
        }

        if (toCard)
        {
            _card?.PlaySound(effect, mode, variant);
        }
    }

    private bool RoutedToAmiga(int command, out bool toCard)
    {
        // These commands go to both sides so that stopping and pausing stay in step across them.
        bool both = command is 0 or 1 or 37 or 38;
        // When the bank is null, every command except those four goes to the card only.
        bool inBank = AmigaEffectMap.Find(_amiga.Bank, command) is not null;

        toCard = both || !inBank;

        return both || inBank;
    }

    public void Render(Span<short> interleavedStereo)
    {
        _mixer.Render(interleavedStereo);
    }
}
