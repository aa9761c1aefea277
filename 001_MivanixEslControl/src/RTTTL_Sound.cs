using System;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Mivanix.EslControl;

public class RTTTL_Sound
{
    public static bool ParseRTTL(string RTTL, out Song newSong)
    {
        EslMidiSoundOptionType defaultDuration = EslMidiSoundOptionType.HalfNote;
        string[] strArray = RTTL.ToLower().Split(':');
        newSong = new Song();
        if (strArray.Length != 3)
        {
            return false;
        }

        newSong.name = strArray[0];
        int num1 = 1;
        int DefaultOctave = 6;
        int num2 = 0;
        string[] source = Regex.Replace(strArray[1], "\\s", "").Split(',');
        foreach (string str in source)
        {
            string[] strArray2 = str.Split('=');
            if (strArray2.Length == 2)
            {
                switch (strArray2[0])
                {
                    case "d":
                        if (ushort.TryParse(strArray2[1], out var result))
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
                                    num1 = 2;
                                    continue;
                                case 32:
                                    defaultDuration = EslMidiSoundOptionType.None;
                                    num1 = 4;
                                    continue;
                                default:
                                    defaultDuration = EslMidiSoundOptionType.None;
                                    continue;
                            }
                        }

                        continue;
                    case "o":
                        int.TryParse(strArray2[1], out DefaultOctave);
                        continue;
                    case "b":
                        int.TryParse(strArray2[1], out newSong.bpm);
                        continue;
                    default:
                        continue;
                }
            }
        }

        string[] strArray3 = Regex.Replace(strArray[2], "\\s", "").Split(',');
        string[] toneScale =
        {
            "c", "cs", "d_", "d", "ds", "e_", "e", "f", "fs", "g_", "g", "g#", "a_", "a", "a#", "b_", "b"
        };
        string str1 = strArray3.Where(p => !p.Contains('p') && !p.Contains('x'))
            .Select(p => p.TrimEnd('.') + (!char.IsDigit(p[p.Length - 1]) ? DefaultOctave.ToString() : "")).OrderBy(
                p => p[p.Length - 1])
            .ThenBy(p => Array.IndexOf<string>(toneScale, new Regex("[\\d]").Replace(p, ""))).ToArray().First();
        if (str1[str1.Length - 1] < '6' && (str1[str1.Length - 1] != '5' || str1[str1.Length - 2] != 'b'))
        {
            num2 = 6 - (str1[str1.Length - 1] - '0');
        }

        foreach (string str2 in strArray3)
        {
            if (str2.StartsWith("32") && num1 < 4)
            {
                num1 = 4;
            } else if (str2.StartsWith("16") && num1 < 2)
            {
                num1 = 2;
            }
        }

        if (num1 > 1)
        {
            newSong.bpm *= num1;
        }

        if (newSong.bpm == 0)
        {
            return false;
        }

        newSong.duration = (ushort)(60000 / newSong.bpm / 2);
        foreach (string str2 in strArray3)
        {
            int index = 0;
            int num3 = 0;
            for (; index < str2.Length && str2[index] >= '0' && str2[index] <= '9'; ++index)
            {
                num3 = num3 * 10 + (str2[index] - '0');
            }

            EslMidiSoundOptionType eslMidiSoundOptionType;
            if (index < str2.Length)
            {
                switch (str2[index++])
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

            if (index < str2.Length && eslMidiSoundOptionType != EslMidiSoundOptionType.EndTune)
            {
                switch (str2[index])
                {
                    case '_':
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
                num3 /= num1;
                switch (num3)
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

                if (index < str2.Length && str2[index] == '.')
                {
                    eslMidiSoundOptionType |= EslMidiSoundOptionType.RepeatNote;
                    ++index;
                }
            }

            int num4 = DefaultOctave;
            if (index < str2.Length && str2[index] >= '0' && str2[index] <= '9')
            {
                num4 = str2[index] - '0';
            }

            if (eslMidiSoundOptionType != EslMidiSoundOptionType.EndTune)
            {
                num4 += num2;
                int num5 = (int)eslMidiSoundOptionType & 31;
                if (num5 != 0)
                {
                    if (num5 + (num4 - 6) * 12 < 1)
                    {
                        eslMidiSoundOptionType |= EslMidiSoundOptionType.OctaveLowerLimit;
                    }
                    else if (num5 + (num4 - 6) * 12 > 29)
                    {
                        eslMidiSoundOptionType |= EslMidiSoundOptionType.OctaveUpperLimit;
                    }
                    else
                    {
                        eslMidiSoundOptionType &= unchecked((EslMidiSoundOptionType)~31);
                        eslMidiSoundOptionType |= (EslMidiSoundOptionType)(num5 + (num4 - 6) * 12);
                    }
                }
            }

            newSong.notes.Add(eslMidiSoundOptionType);
            if (eslMidiSoundOptionType == EslMidiSoundOptionType.EndTune)
            {
                newSong.notes.Add((EslMidiSoundOptionType)(num4 - 1));
                newSong.notes.Add((EslMidiSoundOptionType)(num3 - 1));
            }
        }

        return true;
    }
    
    public class Song
    {
        public string name = "default";
        public ushort duration = 300;
        public int octave = 6;
        public int bpm = 100;
        public List<EslMidiSoundOptionType> notes = new List<EslMidiSoundOptionType>();
    }
}
