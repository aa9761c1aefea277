/*
 * Parses a ring-tone text in the name:settings:notes layout into a Song whose note list holds
 * EslMidiSoundOptionType values. Each value packs a pitch in its low five bits together with
 * duration and modifier flags. ParseRTTL first reads the default duration, octave and bpm
 * settings. It then finds the lowest played note to work out an upward octave shift, raises the
 * bpm by a tempo factor when sixteenth or thirty-second notes appear, and encodes each note in
 * turn. It returns false on a wrong section count or a zero bpm, leaving newSong only partly
 * filled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Mivanix.EslControl;

public class RTTTL_Sound
{
    /// <summary>
    /// The input is lowercased first, so names, keys and note letters are matched in lower case
    /// only; newSong is always assigned, even when false is returned.
    /// </summary>
    public static bool ParseRTTL(string RTTL, out Song newSong)
    {
        EslMidiSoundOptionType defaultDuration = EslMidiSoundOptionType.HalfNote;
        string[] sections = RTTL.ToLower().Split(':');
        newSong = new Song();
        if (sections.Length != 3)
        {
            return false;
        }

        newSong.name = sections[0];
        // tempoFactor later divides every note's written duration, so with a value of 2 or 4
        // sixteenth and thirty-second notes reuse the codes for longer durations.
        int tempoFactor = 1;
        int DefaultOctave = 6;
        int octaveShift = 0;
        // Whitespace is stripped before splitting, so "d = 4" reads as "d=4"; entries without
        // exactly one '=' and unknown keys are skipped.
        string[] settings = Regex.Replace(sections[1], "\\s", "").Split(',');
        foreach (string str in settings)
        {
            string[] setting = str.Split('=');
            if (setting.Length == 2)
            {
                switch (setting[0])
                {
                    case "d":
                        // An unparsable value keeps the HalfNote default; 8 and above use no
                        // duration flag, and 16 or 32 also raise tempoFactor.
                        if (ushort.TryParse(setting[1], out var result))
                        {
                            switch (result)
                            {
                                case 1:
                                    defaultDuration = EslMidiSoundOptionType.WholeNote;
                                    continue;
                                case 2:
                                    defaultDuration = EslMidiSoundOptionType.QuarterNote;
                                    continue;
                                case 4:
                                    defaultDuration = EslMidiSoundOptionType.HalfNote;
                                    continue;
                                case 8:
                                    defaultDuration = EslMidiSoundOptionType.None;
                                    continue;
                                case 16:
                                    defaultDuration = EslMidiSoundOptionType.None;
                                    tempoFactor = 2;
                                    continue;
                                case 32:
                                    defaultDuration = EslMidiSoundOptionType.None;
                                    tempoFactor = 4;
                                    continue;
                                default:
                                    defaultDuration = EslMidiSoundOptionType.None;
                                    continue;
                            }
                        }

                        continue;
                    case "o":
                        // TryParse writes its out value even when it fails, so a bad octave sets
                        // DefaultOctave to 0, and a bad bpm sets bpm to 0, which makes the method
                        // return false.
                        int.TryParse(setting[1], out DefaultOctave);
                        continue;
                    case "b":
                        int.TryParse(setting[1], out newSong.bpm);
                        continue;
                    default:
                        continue;
                }
            }
        }

        string[] notes = Regex.Replace(sections[2], "\\s", "").Split(',');
        string[] toneScale =
        {
            "c", "cs", "d_", "d", "ds", "e_", "e", "f", "fs", "g_", "g", "g#", "a_", "a", "a#", "b_", "b"
        };
        // Pauses and 'x' entries are dropped, trailing dots are trimmed, and the default octave is
        // appended to notes without one. Notes are ordered by their final octave digit, then by
        // position in toneScale, so "a5" sorts before "c6". First throws InvalidOperationException
        // if no note remains.
        string lowestNote = notes.Where(p => !p.Contains('p') && !p.Contains('x'))
            .Select(p => p.TrimEnd('.') + (!char.IsDigit(p[p.Length - 1]) ? DefaultOctave.ToString() : "")).OrderBy(
                p => p[p.Length - 1])
            .ThenBy(p => Array.IndexOf<string>(toneScale, new Regex("[\\d]").Replace(p, ""))).ToArray().First();
        // If the lowest note is below octave 6, every note is shifted up by the difference: lowest
        // "a5" gives octaveShift 1 and "c4" gives 2. A lowest "b5" is left unshifted.
        if (lowestNote[lowestNote.Length - 1] < '6' && (lowestNote[lowestNote.Length - 1] != '5' || lowestNote[lowestNote.Length - 2] != 'b'))
        {
            octaveShift = 6 - (lowestNote[lowestNote.Length - 1] - '0');
        }

        foreach (string note in notes)
        {
            // Only a leading "32" or "16" counts, and the larger factor wins whatever the order of
            // the notes.
            if (note.StartsWith("32") && tempoFactor < 4)
            {
                tempoFactor = 4;
            } else if (note.StartsWith("16") && tempoFactor < 2)
            {
                tempoFactor = 2;
            }
        }

        if (tempoFactor > 1)
        {
            // For example, b=100 together with a sixteenth note gives bpm 200.
            newSong.bpm *= tempoFactor;
        }

        if (newSong.bpm == 0)
        {
            return false;
        }

        // The song's duration is half a beat in milliseconds: with bpm 200, 60000 / 200 / 2 = 150.
        newSong.duration = (ushort)(60000 / newSong.bpm / 2);
        foreach (string note in notes)
        {
            int index = 0;
            int duration = 0;
            // The leading digits form the written duration; a note without them keeps 0, which
            // after division falls through to the default duration.
            for (; index < note.Length && note[index] >= '0' && note[index] <= '9'; ++index)
            {
                duration = duration * 10 + (note[index] - '0');
            }

            EslMidiSoundOptionType eslMidiSoundOptionType;
            if (index < note.Length)
            {
                switch (note[index++])
                {
                    case 'a':
                        eslMidiSoundOptionType = EslMidiSoundOptionType.A1;
                        break;
                    case 'b':
                        eslMidiSoundOptionType = EslMidiSoundOptionType.B1;
                        break;
                    case 'c':
                        eslMidiSoundOptionType = EslMidiSoundOptionType.C1;
                        break;
                    case 'd':
                        eslMidiSoundOptionType = EslMidiSoundOptionType.D1;
                        break;
                    case 'e':
                        eslMidiSoundOptionType = EslMidiSoundOptionType.E1;
                        break;
                    case 'f':
                        eslMidiSoundOptionType = EslMidiSoundOptionType.F1;
                        break;
                    case 'g':
                        eslMidiSoundOptionType = EslMidiSoundOptionType.G1;
                        break;
                    case 'x':
                        eslMidiSoundOptionType = EslMidiSoundOptionType.EndTune;
                        break;
                    default:
                        eslMidiSoundOptionType = EslMidiSoundOptionType.None;
                        break;
                }
            }
            else
            {
                eslMidiSoundOptionType = EslMidiSoundOptionType.None;
            }

            if (index < note.Length && eslMidiSoundOptionType != EslMidiSoundOptionType.EndTune)
            {
                switch (note[index])
                {
                    case '_':
                        // '_' and 's' step the value down or up by one, which moves the pitch held
                        // in the low five bits; this is not applied to 'x'.
                        --eslMidiSoundOptionType;
                        ++index;
                        break;
                    case 's':
                        ++eslMidiSoundOptionType;
                        ++index;
                        break;
                }
            }

            if (eslMidiSoundOptionType != EslMidiSoundOptionType.EndTune)
            {
                // With tempoFactor 2, a written 16 becomes 8 and takes no flag, while a written 4
                // becomes 2 and takes the QuarterNote flag.
                duration /= tempoFactor;
                switch (duration)
                {
                    case 1:
                        eslMidiSoundOptionType |= EslMidiSoundOptionType.WholeNote;
                        break;
                    case 2:
                        eslMidiSoundOptionType |= EslMidiSoundOptionType.QuarterNote;
                        break;
                    case 4:
                        eslMidiSoundOptionType |= EslMidiSoundOptionType.HalfNote;
                        break;
                    case 8:
                        break;
                    case 16:
                        break;
                    case 32:
                        break;
                    default:
                        eslMidiSoundOptionType |= defaultDuration;
                        break;
                }

                // A dot is recognised only right after the letter or its '_'/'s' mark, before the
                // octave digit.
                if (index < note.Length && note[index] == '.')
                {
                    eslMidiSoundOptionType |= EslMidiSoundOptionType.RepeatNote;
                    ++index;
                }
            }

            int octave = DefaultOctave;
            // Only a single digit is read as the octave; without one the default octave applies.
            if (index < note.Length && note[index] >= '0' && note[index] <= '9')
            {
                octave = note[index] - '0';
            }

            if (eslMidiSoundOptionType != EslMidiSoundOptionType.EndTune)
            {
                octave += octaveShift;
                // These are the pitch bits from the letter; pauses and unknown letters give 0 and
                // skip the range check.
                int pitch = (int)eslMidiSoundOptionType & 31;
                if (pitch != 0)
                {
                    // The shifted pitch must lie from 1 to 29; for example, pitch 5 in octave 7
                    // becomes 5 + 12 = 17. Outside that range the unshifted pitch is kept and a
                    // limit flag is set.
                    if (pitch + (octave - 6) * 12 < 1)
                    {
                        eslMidiSoundOptionType |= EslMidiSoundOptionType.OctaveLowerLimit;
                    }
                    else if (pitch + (octave - 6) * 12 > 29)
                    {
                        eslMidiSoundOptionType |= EslMidiSoundOptionType.OctaveUpperLimit;
                    }
                    else
                    {
                        // The low five bits are cleared before the shifted pitch is written, so
                        // duration and the other flags are kept.
                        eslMidiSoundOptionType &= unchecked((EslMidiSoundOptionType)~31);
                        eslMidiSoundOptionType |= (EslMidiSoundOptionType)(pitch + (octave - 6) * 12);
                    }
                }
            }

            newSong.notes.Add(eslMidiSoundOptionType);
            if (eslMidiSoundOptionType == EslMidiSoundOptionType.EndTune)
            {
                // An 'x' entry is followed by two raw values: its octave minus one and its written
                // duration minus one, neither of them shifted or divided. For example, "2x3"
                // appends EndTune, 2 and 1.
                newSong.notes.Add((EslMidiSoundOptionType)(octave - 1));
                newSong.notes.Add((EslMidiSoundOptionType)(duration - 1));
            }
        }

        return true;
    }
    
    /// <summary>
    /// Holds the parse result; the defaults stay where the text gives no setting, and duration is
    /// replaced once bpm is known to be nonzero.
    /// </summary>
    public class Song
    {
        public string name = "default";
        public ushort duration = 300;
        public int octave = 6;
        /// <summary>
        /// bpm stays 100 when the settings have no b entry, and is then multiplied by any tempo
        /// factor.
        /// </summary>
        public int bpm = 100;
        public List<EslMidiSoundOptionType> notes = new List<EslMidiSoundOptionType>();
    }
}
