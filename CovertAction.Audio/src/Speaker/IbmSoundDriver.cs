/*
 * Plays PC-speaker sound effects described in a driver data file, chosen by command number, and
 * advances them from timer interrupts. Play picks a noise sound (a base divisor jittered by a
 * masked pseudo-random value) or a sweep sound (a divisor that glides per tick and may trill
 * between two ends), gated by note priority. TimerInterrupt calls Tick about sixty times a second
 * in either timer mode; in fast mode the interrupts between ticks run FastStep for jitter or
 * trill. Tick walks each sound's notes through Place cursors, replays from a restart cursor while
 * repeats remain, and otherwise drops to silence and the slow timer. Start must run before Tick
 * does anything beyond counting.
 */
using System;
using CovertAction.Audio.Synthesis;
using CovertAction.Content;
using CovertAction.Platform;

namespace CovertAction.Audio.Speaker;

public sealed class IbmSoundDriver : ISoundProgram
{
	/// <summary>
	/// Slow mode ticks once per interrupt and fast mode once per five, so 19600 and 3976 × 5 =
	/// 19880 give nearly equal tick rates.
	/// </summary>
	public const int SlowDivisor = 19600;

	public const int FastDivisor = 3976;

	private const int InterruptsPerFastTick = 5;

	private const int SlowInterruptsPerBiosTick = 3;

	private const int Commands = 47;

	private const int NoSound = 1104;

	private const int TeleprinterClick = 1074;

	private const int TeleprinterVariants = 1126;

	private const int TakeOffRepeat = 114;

	/// <summary>
	/// Every sound is read from this file; the word at a sound's offset is its priority.
	/// </summary>
	private readonly SpeakerDriverFile _file;

	private readonly ISpeaker _speaker;

	private readonly ISoundTimer _timer;

	private readonly (ushort, ushort)[] _teleprinterVariants;

	private readonly Place<NoiseNote> _noNoise;

	private readonly Place<SweepNote> _noSweep;

	private TimerMode _timerMode;

	private bool _handlerSaved;

	private byte _countdown;

	private bool _ticking;

	/// <summary>
	/// Priority of the current note; a new sound whose priority word is lower is ignored, and an
	/// equal one replaces it.
	/// </summary>
	private ushort _priority;

	private Place<NoiseNote> _noiseNext;

	private Place<NoiseNote> _noiseRestart;

	private ushort _noiseRepeats;

	private ushort _noiseTicks;

	private Place<SweepNote> _sweepNext;

	private Place<SweepNote> _sweepRestart;

	private ushort _sweepRepeats;

	private ushort _sweepTicks;

	private ushort _sweepDivisor;

	private ushort _noiseDivisor;

	/// <summary>
	/// Serves two uses: the noise mask for noise notes, or the signed distance between the two
	/// trill ends for sweep notes.
	/// </summary>
	private ushort _spread;

	/// <summary>
	/// Added to the active divisor once per tick, making the pitch glide.
	/// </summary>
	private ushort _glide;

	private ushort _trillPeriod;

	private short _trillCountdown;

	private ushort _random;

	private int _tickCount;

	private bool _teleprinterTicking;

	private ushort _teleprinterRandom;

	private int _gearCar1;

	private int _gearCar2;

	private bool _fastStepsOn = true;

	public bool IsQuiet
	{
		get
		{
			if (_noiseRepeats == 0 && _sweepRepeats == 0 && _noiseTicks == 0)
			{
				return _sweepTicks == 0;
			}
			return false;
		}
	}

	public IbmSoundDriver(SpeakerDriverFile file, ISpeaker speaker, ISoundTimer timer)
	{
		_file = file;
		_speaker = speaker;
		_timer = timer;
		// Each pair is a noise mask and a duration that ChooseTeleprinterClick writes into the
		// click sound's first and second notes.
		_teleprinterVariants = new(ushort, ushort)[2]
		{
			(file.Word(TeleprinterVariants), file.Word(1128)),
			(file.Word(1130), file.Word(1132))
		};
		// The sound at NoSound fills the next and restart cursors whenever nothing is queued.
		_noNoise = new Place<NoiseNote>(file.NoiseSound(NoSound));
		_noSweep = new Place<SweepNote>(file.SweepSound(NoSound));
		_noiseNext = (_noiseRestart = _noNoise);
		_sweepNext = (_sweepRestart = _noSweep);
		// If a command's sound lookup throws, it throws here at construction rather than during
		// play.
		for (int i = 0; i < Commands; i++)
		{
			SoundOf(i);
		}
	}

	public static ClockedSoundDriver OnSpeaker(SpeakerDriverFile file, int sampleRate, IClock clock, Action<SoundDeviceEvent>? watch = null)
	{
		return new ClockedSoundDriver(sampleRate, clock, (ISoundTimer timer) =>
		{
			var voice = new SpeakerVoice(sampleRate);
			return (new IbmSoundDriver(file, WatchedDevice.Speaker(voice, watch), timer), voice);
		}, watch);
	}

	public int ReadTickCount()
	{
		return _tickCount;
	}

	public void Start()
	{
		Silence();
		// Marks that Stop must later give the timer back.
		_handlerSaved = true;
		UseSlowTimer();
		_ticking = true;
	}

	public void Stop()
	{
		Silence();
		if (_handlerSaved)
		{
			_handlerSaved = false;
			_timerMode = TimerMode.None;
			// Divisor 0 hands the timer back; without a prior Start, Stop only silences.
			_timer.SetInterruptDivisor(0);
		}
	}

	public bool Play(int command, int parameter, int variant)
	{
		// Set for every command, so any later command, even an out-of-range one, stops the endless
		// clicking that EndOfSounds keeps up.
		_teleprinterTicking = command == 31;
		switch (command)
		{
		case 26:
			SetEngineGear(ref _gearCar1, ref _gearCar2, parameter);
			break;
		case 27:
			SetEngineGear(ref _gearCar2, ref _gearCar1, parameter);
			break;
		}
		// Gear changes and the teleprinter flag are already applied before a negative command
		// throws.
		ArgumentOutOfRangeException.ThrowIfNegative(command, "command");
		if (command >= Commands)
		{
			return false;
		}
		return Carry(command);
	}

	/// <summary>
	/// Returns true only for command 28; every other command returns false.
	/// </summary>
	private bool Carry(int command)
	{
		switch (command)
		{
		case 0:
		case 1:
			Silence();
			return false;
		case 2:
			StartNoiseSound(Noise(1134), 4);
			return false;
		case 6:
			StartNoiseSound(Noise(578), 7);
			return false;
		case 22:
			StartNoiseSound(Noise(816), 2);
			return false;
		case 35:
			StartNoiseSound(Noise(104), 255);
			// Takes a 255-fold repeat, and every repeat resumes from note TakeOffRepeat instead of
			// the first note.
			_noiseRestart = new Place<NoiseNote>(Noise(104), Noise(104).NoteAt(TakeOffRepeat));
			return false;
		case 28:
			StartNoiseSound(Noise(958));
			return true;
		case 26:
		case 27:
		case 39:
		case 40:
		case 41:
		case 42:
		case 43:
		case 44:
			return false;
		case 37:
			Pause();
			return false;
		case 38:
			Resume();
			return false;
		}
		object? sound = SoundOf(command);
		// Commands with no sound (null) fall through and play nothing.
		if (sound is SpeakerSound<NoiseNote> noise)
		{
			StartNoiseSound(noise);
		}
		else if (sound is SpeakerSound<SweepNote> sweep)
		{
			StartSweepSound(sweep);
		}
		return false;
	}

	private object? SoundOf(int command)
	{
		return command switch
		{
			2 => Noise(1134), 
			6 => Noise(578), 
			22 => Noise(816), 
			35 => Noise(104), 
			28 => Noise(958), 
			3 => Noise(138), 
			4 => Noise(166), 
			7 => Noise(590), 
			8 => Noise(602), 
			9 => Noise(614), 
			10 => Noise(642), 
			11 => Noise(684), 
			12 => Noise(696), 
			16 => Noise(744), 
			17 => Noise(756), 
			21 => Noise(804), 
			23 => Noise(828), 
			24 => Noise(840), 
			25 => Noise(922), 
			29 => Noise(970), 
			31 => Noise(TeleprinterClick), 
			32 => Noise(1092), 
			33 => Noise(92), 
			34 => Noise(80), 
			36 => Noise(126), 
			46 => Noise(426), 
			5 => Sweep(194), 
			13 => Sweep(708), 
			14 => Sweep(720), 
			15 => Sweep(732), 
			18 => Sweep(768), 
			19 => Sweep(780), 
			20 => Sweep(792), 
			30 => Sweep(1062), 
			45 => Sweep(206), 
			_ => null, 
		};
	}

	private SpeakerSound<NoiseNote> Noise(int offset)
	{
		return _file.NoiseSound(offset);
	}

	private SpeakerSound<SweepNote> Sweep(int offset)
	{
		return _file.SweepSound(offset);
	}

	/// <summary>
	/// Setting one car's gear zeroes the other's.
	/// </summary>
	private static void SetEngineGear(ref int gear, ref int otherGear, int parameter)
	{
		gear = parameter;
		otherGear = 0;
	}

	private void Silence()
	{
		_gearCar1 = (_gearCar2 = 0);
		_sweepDivisor = (_glide = 0);
		_noiseTicks = (_sweepTicks = 0);
		_priority = 0;
		_sweepRepeats = (_noiseRepeats = 0);
		_trillPeriod = 0;
		_trillCountdown = 0;
		_noiseNext = _noNoise;
		_sweepNext = _noSweep;
		_speaker.Disconnect();
	}

	private void Pause()
	{
		_ticking = false;
		_fastStepsOn = false;
		_speaker.Disconnect();
	}

	private void Resume()
	{
		_ticking = true;
		_fastStepsOn = true;
		_speaker.Connect();
	}

	private void StartNoiseSound(SpeakerSound<NoiseNote> sound, int repeats = 0)
	{
		// Priority check: while a note of priority 5 plays, a sound whose priority word is 3 is
		// dropped.
		if (_priority > _file.Word(sound.Offset))
		{
			return;
		}
		// A trill period of 0 makes FastStep jitter noise instead of trilling.
		_trillPeriod = 0;
		_sweepTicks = 0;
		_sweepRepeats = 0;
		_noiseRepeats = (ushort)repeats;
		_sweepRestart = _noSweep;
		_noiseRestart = new Place<NoiseNote>(sound);
		StartNoiseNote(new Place<NoiseNote>(sound));
	}

	private void StartSweepSound(SpeakerSound<SweepNote> sound)
	{
		if (_priority > _file.Word(sound.Offset))
		{
			return;
		}
		// Period 1 makes the trill flip on every fast step.
		_trillPeriod = 1;
		_noiseTicks = 0;
		_noiseRepeats = 0;
		_sweepRepeats = 0;
		_noiseRestart = _noNoise;
		_sweepRestart = new Place<SweepNote>(sound);
		StartSweepNote(new Place<SweepNote>(sound));
	}

	private void StartNoiseNote(Place<NoiseNote> place)
	{
		NoiseNote note = place.Note;
		_random = 0;
		_priority = note.Priority;
		_noiseTicks = note.Duration;
		_spread = note.NoiseMask;
		_noiseNext = place.Next;
		if (note.IsRest)
		{
			_speaker.Disconnect();
			return;
		}
		_noiseDivisor = note.Divisor;
		_glide = note.Glide;
		UseFastTimer();
		SpeakerOn();
	}

	private void StartSweepNote(Place<SweepNote> place)
	{
		SweepNote note = place.Note;
		_priority = note.Priority;
		_sweepTicks = note.Duration;
		_sweepDivisor = note.Start;
		_sweepNext = place.Next;
		if (note.IsRest)
		{
			_speaker.Disconnect();
			return;
		}
		// Example: Start 1000 and OtherEnd 900 give spread 100; FastStep negates it and moves the
		// divisor to 900, then back to 1000.
		_spread = (ushort)(note.Start - note.OtherEnd);
		_glide = note.Glide;
		SpeakerOn();
		_speaker.SetDivisor(_sweepDivisor);
		// Sweep notes take the fast timer only for the trill; plain glides advance per tick.
		if (_trillPeriod != 0)
		{
			UseFastTimer();
		}
	}

	private void SpeakerOn()
	{
		_speaker.StartTone();
		_speaker.Connect();
	}

	public void TimerInterrupt()
	{
		switch (_timerMode)
		{
		case TimerMode.Slow:
			Tick();
			// The countdown only cycles here, and it is not reset when fast mode begins, so the
			// first fast tick comes after the 1 to 3 interrupts left.
			if (--_countdown == 0)
			{
				_countdown = SlowInterruptsPerBiosTick;
			}
			break;
		case TimerMode.Fast:
			// With countdown 5, four interrupts run FastStep and the fifth runs Tick.
			if (--_countdown == 0)
			{
				_countdown = InterruptsPerFastTick;
				Tick();
			}
			else
			{
				FastStep();
			}
			break;
		}
	}

	private void UseFastTimer()
	{
		if (_timerMode != TimerMode.Fast)
		{
			_timerMode = TimerMode.Fast;
			_timer.SetInterruptDivisor(FastDivisor);
		}
	}

	private void UseSlowTimer()
	{
		if (_timerMode != TimerMode.Slow)
		{
			_timerMode = TimerMode.Slow;
			_countdown = SlowInterruptsPerBiosTick;
			_timer.SetInterruptDivisor(SlowDivisor);
		}
	}

	private void FastStep()
	{
		if (!_fastStepsOn)
		{
			return;
		}
		if (_trillPeriod == 0)
		{
			Noise();
		}
		else if (_sweepDivisor != 0 && --_trillCountdown <= 0)
		{
			_trillCountdown = (short)_trillPeriod;
			_spread = (ushort)(-_spread);
			_sweepDivisor += _spread;
			_speaker.SetDivisor(_sweepDivisor);
		}
	}

	private void Noise()
	{
		// Example: from _random 0, 0 + 37448 = 0x9248 rotates right by 3 to 0x1249, and with mask
		// 0x00FF the divisor becomes base + 0x49.
		_random = RotateRight3((ushort)(_random + 37448));
		_speaker.SetDivisor((ushort)((_random & _spread) + _noiseDivisor));
	}

	private static ushort RotateRight3(ushort value)
	{
		return (ushort)((value >> 3) | (value << 13));
	}

	private void Tick()
	{
		// Counts even while paused, so ReadTickCount keeps advancing.
		_tickCount++;
		if (!_ticking)
		{
			return;
		}
		// A sweep in progress takes precedence; noise counters are only looked at when no sweep
		// remains.
		if (_sweepTicks != 0 || _sweepRepeats != 0)
		{
			SweepTick();
		}
		else if (_noiseTicks == 0 && _noiseRepeats == 0)
		{
			EndOfSounds();
		}
		else if (--_noiseTicks == 0)
		{
			if (!_noiseNext.AtEnd)
			{
				StartNoiseNote(_noiseNext);
			}
			else if (_noiseRepeats != 0)
			{
				_noiseRepeats--;
				StartNoiseNote(_noiseRestart);
			}
			else
			{
				EndOfSounds();
			}
		}
		else if (_spread != 0)
		{
			// On the last tick of the last note with no repeats left, the mask widens to all 16
			// bits, so that tick and its fast steps spread the divisor over the full range (the
			// addition wraps in 16 bits).
			if (_noiseTicks == 1 && _noiseNext.AtEnd && _noiseRepeats == 0)
			{
				_glide = (_random = 0);
				_noiseDivisor = (_spread = ushort.MaxValue);
			}
			_noiseDivisor += _glide;
			Noise();
		}
	}

	private void SweepTick()
	{
		if (--_sweepTicks == 0)
		{
			if (!_sweepNext.AtEnd)
			{
				StartSweepNote(_sweepNext);
			}
			else if (_sweepRepeats != 0)
			{
				_sweepRepeats--;
				StartSweepNote(_sweepRestart);
			}
			else
			{
				_trillPeriod = 0;
				EndOfSounds();
			}
		}
		else if (_sweepDivisor != 0)
		{
			_sweepDivisor += _glide;
			SpeakerOn();
			_speaker.SetDivisor(_sweepDivisor);
		}
	}

	private void EndOfSounds()
	{
		// While the teleprinter command is active, the end of a click starts another one,
		// bypassing the priority check, so clicks continue until another command arrives.
		if (!_teleprinterTicking)
		{
			Silence();
			UseSlowTimer();
			return;
		}
		ChooseTeleprinterClick();
		StartNoiseNote(new Place<NoiseNote>(Noise(TeleprinterClick)));
	}

	private void ChooseTeleprinterClick()
	{
		_teleprinterRandom = RotateRight3((ushort)(_teleprinterRandom + 17767));
		// Bit 2 picks the variant: from 0, 0 + 17767 = 0x4567 rotates to 0xE8AC, and bit 2 is set,
		// so variant 1 is used.
		var (noiseMask, duration) = _teleprinterVariants[(_teleprinterRandom & 4) >> 2];
		var notes = Noise(TeleprinterClick).Notes;
		// Changes the notes held by the click sound itself, so StartNoiseNote on the next line
		// plays the chosen mask and duration.
		notes[0].NoiseMask = noiseMask;
		notes[1].Duration = duration;
	}

	/// <summary>
	/// Cursor into a sound's note list; Next does no bounds check, and AtEnd marks a position past
	/// the last note.
	/// </summary>
	private readonly record struct Place<TNote>(SpeakerSound<TNote> Sound, int Index = 0)
	{
		public bool AtEnd => Index >= Sound.Notes.Count;

		public TNote Note => Sound.Notes[Index];

		public Place<TNote> Next => this with { Index = Index + 1 };
	}

	private enum TimerMode
	{
		None,
		Slow,
		Fast
	}
}
