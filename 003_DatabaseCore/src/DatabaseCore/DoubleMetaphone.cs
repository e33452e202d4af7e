/*
 * Turns a name into two phonetic codes and compares names by them. Compute trims and uppercases
 * the input, skips a silent leading letter pair, then walks the string with one index. Each
 * letter's case looks at neighbouring letters through CharAt and Substring, appends code letters
 * to the primary builder, the alternate builder or both, and moves the index past every letter it
 * used. The two Append overloads cap each builder on its own, and the walk stops once the input is
 * used up or both builders are full. AreLikelyVariants runs Compute on two names and matches them
 * on any shared non-empty code.
 */
using System;
using System.Text;

namespace DatabaseCore
{
    /// <summary>
    /// Lightweight implementation of Lawrence Philips' Double Metaphone algorithm.
    /// Produces primary and alternate phonetic codes so that spelling variants of a
    /// surname can be treated as the same surname family.
    ///
    /// Reference: Philips, L. "The Double Metaphone Search Algorithm" (2000).
    /// All codes are uppercase; a code is at most 4 characters; an empty string
    /// is returned for inputs that contain no encodable letters.
    /// </summary>
    public static class DoubleMetaphone
    {
        /// <summary>
        /// The cap is applied separately to each of the two codes, so one code can be full while
        /// the other still grows.
        /// </summary>
        private const int MaxCodeLength = 4;

        public static (string Primary, string Alternate) Compute(string? input)
        {
            // Null, empty and all-whitespace input return two empty codes before any indexing,
            // which is what lets s[0] below be read without a length check.
            if (string.IsNullOrWhiteSpace(input))
                return (string.Empty, string.Empty);

            // Trim removes outer spaces only, so inner spaces stay and rules such as "VAN ", "SAN
            // " and " C" can see them. ToUpperInvariant gives the same uppercase letters in any
            // culture, so a lowercase ç reaches the 'Ç' case.
            string s = input.Trim().ToUpperInvariant();
            // Both builders start with room for one character past the cap; the cap itself is kept
            // by Append, not by this capacity.
            var primary = new StringBuilder(MaxCodeLength + 1);
            var alternate = new StringBuilder(MaxCodeLength + 1);

            int length = s.Length;
            // current is the only cursor; every branch of the switch advances it by at least one,
            // so the loop always ends.
            int current = 0;

            // Skip leading silent-letter clusters.
            if (length >= 2)
            {
                // Starting at index 1 drops the first letter of these pairs, so KNIGHT is coded
                // from its N.
                string leading = s.Substring(0, 2);
                if (leading == "GN" || leading == "KN" || leading == "PN" || leading == "WR" || leading == "PS")
                    current = 1;
            }
            // The input is non-empty here, so s[0] is in range. A leading X gives S on both codes
            // and is consumed. No pair in the list above starts with X, so the two steps never
            // both fire.
            if (s[0] == 'X')
            {
                Append(primary, alternate, 'S');
                current = 1;
            }

            // Runs while either code still has room, because some branches append to only one code
            // and it can fill later than the other.
            while (current < length && (primary.Length < MaxCodeLength || alternate.Length < MaxCodeLength))
            {
                char c = s[current];
                // Each case reads the letters it needs by absolute index, so a rule may look
                // before or after current without moving it. CharAt gives '\0' outside the string,
                // which equals no letter tested below.
                switch (c)
                {
                    case 'A':
                    case 'E':
                    case 'I':
                    case 'O':
                    case 'U':
                    case 'Y':
                        // Only a vowel at index 0 is coded, always as A; every later vowel, Y
                        // included, only moves the cursor. ANNA gives A, then N for the doubled N,
                        // and the last A adds nothing, giving "AN".
                        if (current == 0) Append(primary, alternate, 'A');
                        current++;
                        break;

                    case 'B':
                        Append(primary, alternate, 'P');
                        // A doubled B is consumed as one, so ABBOT gives A, P, then T, or "APT".
                        current = CharAt(s, current + 1) == 'B' ? current + 2 : current + 1;
                        break;

                    // Ç is read as S and consumed alone.
                    case 'Ç':
                        Append(primary, alternate, 'S');
                        current++;
                        break;

                    case 'C':
                        if (current > 1 && !IsVowel(CharAt(s, current - 2))
                            && CharAt(s, current - 1) == 'A'
                            && CharAt(s, current + 1) == 'H'
                            && CharAt(s, current + 2) != 'I'
                            && (!IsVowel(CharAt(s, current + 2)) || (current >= 2 && Substring(s, current - 2, 6) == "BACHER" || (current >= 2 && Substring(s, current - 2, 6) == "MACHER"))))
                        {
                            Append(primary, alternate, 'K');
                            // CH is consumed as a pair, so the H is not seen again by the H case.
                            current += 2;
                        }
                        else if (current == 0 && Substring(s, 0, 6) == "CAESAR")
                        {
                            // Only a CAESAR at the start takes this path. C and A are consumed,
                            // and the E that follows is then skipped as a non-initial vowel.
                            Append(primary, alternate, 'S');
                            current += 2;
                        }
                        else if (Substring(s, current, 4) == "CHIA")
                        {
                            // CHIA anywhere gives K on both codes.
                            Append(primary, alternate, 'K');
                            current += 2;
                        }
                        else if (Substring(s, current, 2) == "CH")
                        {
                            if (current > 0 && Substring(s, current, 4) == "CHAE")
                            {
                                // Inside a word, CHAE splits the codes: primary K, alternate X.
                                Append(primary, 'K');
                                Append(alternate, 'X');
                                current += 2;
                            }
                            else if (current == 0
                                     && (Substring(s, 1, 5) == "HARAC" || Substring(s, 1, 5) == "HARIS"
                                         || Substring(s, 1, 3) == "HOR" || Substring(s, 1, 3) == "HYM"
                                         || Substring(s, 1, 3) == "HIA" || Substring(s, 1, 3) == "HEM")
                                     && Substring(s, 0, 5) != "CHORE")
                            {
                                // At the start, CH followed by one of these patterns gives K,
                                // except in names beginning CHORE. CHARACTER matches HARAC, so its
                                // first sound is K.
                                Append(primary, alternate, 'K');
                                current += 2;
                            }
                            else if (Substring(s, 0, 4) == "VAN " || Substring(s, 0, 3) == "VON" || Substring(s, 0, 3) == "SCH"
                                     || Substring(s, current - 2, 6) == "ORCHES" || Substring(s, current - 2, 6) == "ARCHIT" || Substring(s, current - 2, 6) == "ORCHID"
                                     || CharAt(s, current + 2) == 'T' || CharAt(s, current + 2) == 'S'
                                     || ((current == 0 || CharAt(s, current - 1) == 'A' || CharAt(s, current - 1) == 'O' || CharAt(s, current - 1) == 'U' || CharAt(s, current - 1) == 'E')
                                         && IsSlavoGermanic(CharAt(s, current + 2))))
                            {
                                // More hard-CH contexts: names beginning "VAN ", VON or SCH;
                                // ORCHES, ARCHIT or ORCHID around the pair; a T or S after it; or
                                // the start or a preceding A, O, U or E followed by a character
                                // the char overload of IsSlavoGermanic accepts. When current is
                                // below 2, the six-letter Substring calls get a negative start and
                                // return empty. ORCHESTRA reaches K through ORCHES.
                                Append(primary, alternate, 'K');
                                current += 2;
                            }
                            else if (current > 0)
                            {
                                // Any other CH inside a word gives primary X and alternate K.
                                Append(primary, 'X');
                                Append(alternate, 'K');
                                current += 2;
                            }
                            else
                            {
                                // Any other CH at the start gives X on both codes. CHURCH codes
                                // its first CH here and its second in the branch above, yielding
                                // ("XRX", "XRK").
                                Append(primary, alternate, 'X');
                                current += 2;
                            }
                        }
                        else if (Substring(s, current, 2) == "CZ" && !(current >= 2 && Substring(s, current - 2, 4) == "WICZ"))
                        {
                            // CZ gives S on primary and X on alternate, unless it ends a WICZ
                            // sequence, in which case later branches decide.
                            Append(primary, 'S');
                            Append(alternate, 'X');
                            current += 2;
                        }
                        else if (Substring(s, current + 1, 3) == "CIA")
                        {
                            Append(primary, alternate, 'X');
                            current += 3;
                        }
                        else if (Substring(s, current, 2) == "CC" && !(current == 1 && CharAt(s, 0) == 'M'))
                        {
                            // This is CC not directly after an initial M. Before I, E or H (but
                            // not HU), the pair plus the next letter are consumed. That gives KS
                            // after an initial A or inside UCCEE/UCCES, and X otherwise. ACCENT
                            // takes the KS path at index 1 and then adds N, filling both codes at
                            // "AKSN", so its T is never appended.
                            if (CharAt(s, current + 2) == 'I' || CharAt(s, current + 2) == 'E' || CharAt(s, current + 2) == 'H')
                            {
                                if (Substring(s, current + 2, 2) != "HU")
                                {
                                    if (current == 1 && CharAt(s, current - 1) == 'A'
                                        || (Substring(s, current - 1, 5) == "UCCEE" || Substring(s, current - 1, 5) == "UCCES"))
                                    {
                                        Append(primary, alternate, 'K');
                                        Append(primary, alternate, 'S');
                                    }
                                    else
                                    {
                                        Append(primary, alternate, 'X');
                                    }
                                    current += 3;
                                    // This break leaves the switch at once, so the K append below
                                    // runs only when the three-letter case did not apply.
                                    break;
                                }
                            }
                            // CC before any other letter, or before HU, is one K, and both C's are
                            // consumed.
                            Append(primary, alternate, 'K');
                            current += 2;
                        }
                        else if (Substring(s, current, 2) == "CK" || Substring(s, current, 2) == "CG" || Substring(s, current, 2) == "CQ")
                        {
                            Append(primary, alternate, 'K');
                            current += 2;
                        }
                        else if (Substring(s, current, 2) == "CI" || Substring(s, current, 2) == "CE" || Substring(s, current, 2) == "CY")
                        {
                            // C before I, E or Y gives S; CIO, CIE and CIA give alternate X
                            // instead. The pair is consumed.
                            if (Substring(s, current, 3) == "CIO" || Substring(s, current, 3) == "CIE" || Substring(s, current, 3) == "CIA")
                            {
                                Append(primary, 'S');
                                Append(alternate, 'X');
                            }
                            else
                            {
                                Append(primary, alternate, 'S');
                            }
                            current += 2;
                        }
                        else
                        {
                            // Any other C is K. The cursor also jumps a space followed by C, Q or
                            // G: in MAC CAFFREY the C at index 2 gives K and the scan resumes at
                            // index 5, adding nothing for the second C. A following C, K or Q is
                            // absorbed unless it starts CE or CI, which are left to be coded as S.
                            Append(primary, alternate, 'K');
                            if (Substring(s, current + 1, 2) == " C" || Substring(s, current + 1, 2) == " Q" || Substring(s, current + 1, 2) == " G")
                                current += 3;
                            else if (CharAt(s, current + 1) == 'C' || CharAt(s, current + 1) == 'K' || CharAt(s, current + 1) == 'Q')
                            {
                                if (Substring(s, current + 1, 2) != "CE" && Substring(s, current + 1, 2) != "CI")
                                    current += 2;
                                else
                                    current++;
                            }
                            else
                            {
                                current++;
                            }
                        }
                        break;

                    case 'D':
                        if (Substring(s, current, 2) == "DG")
                        {
                            if (CharAt(s, current + 2) == 'I' || CharAt(s, current + 2) == 'E' || CharAt(s, current + 2) == 'Y')
                            {
                                // DG before I, E or Y is J, with three letters consumed: EDGE
                                // gives A then J, ending as "AJ".
                                Append(primary, alternate, 'J');
                                current += 3;
                            }
                            else
                            {
                                // DG before anything else gives T and K, so EDGAR becomes "ATKR".
                                Append(primary, alternate, 'T');
                                Append(primary, alternate, 'K');
                                current += 2;
                            }
                        }
                        else if (Substring(s, current, 2) == "DT" || Substring(s, current, 2) == "DD")
                        {
                            // DT and DD collapse to a single T.
                            Append(primary, alternate, 'T');
                            current += 2;
                        }
                        else
                        {
                            Append(primary, alternate, 'T');
                            current++;
                        }
                        break;

                    case 'F':
                        Append(primary, alternate, 'F');
                        // A doubled F is consumed as one.
                        current = CharAt(s, current + 1) == 'F' ? current + 2 : current + 1;
                        break;

                    case 'G':
                        if (CharAt(s, current + 1) == 'H')
                        {
                            if (current > 0 && !IsVowel(CharAt(s, current - 1)))
                            {
                                // GH after a consonant is K.
                                Append(primary, alternate, 'K');
                                current += 2;
                            }
                            else if (current == 0)
                            {
                                if (CharAt(s, current + 2) == 'I')
                                    Append(primary, alternate, 'J');
                                else
                                    Append(primary, alternate, 'K');
                                current += 2;
                            }
                            else
                            {
                                // GH after a vowel is silent. HUGH codes H from the H-before-vowel
                                // rule, then drops GH, leaving "H".
                                current += 2;
                            }
                        }
                        else if (CharAt(s, current + 1) == 'N')
                        {
                            // GN at index 1 after a vowel, in a name where IsSlavoGermanic(s) is
                            // false, gives primary KN and alternate N. AGNES ends as ("AKNS",
                            // "ANS").
                            if (current == 1 && IsVowel(CharAt(s, 0)) && !IsSlavoGermanic(s))
                            {
                                Append(primary, 'K');
                                Append(primary, 'N');
                                Append(alternate, 'N');
                            }
                            else if (Substring(s, current + 2, 2) != "EY" && Substring(s, current + 1, 1) != "Y" && !IsSlavoGermanic(s))
                            {
                                // Other GN, not followed by EY, in such a name gives primary N and
                                // alternate KN. Names where IsSlavoGermanic(s) is true fall
                                // through to KN on both codes.
                                Append(primary, 'N');
                                Append(alternate, 'K');
                                Append(alternate, 'N');
                            }
                            else
                            {
                                Append(primary, alternate, 'K');
                                Append(primary, alternate, 'N');
                            }
                            current += 2;
                        }
                        else if (Substring(s, current + 1, 2) == "LI" && !IsSlavoGermanic(s))
                        {
                            Append(primary, 'K');
                            Append(primary, 'L');
                            Append(alternate, 'L');
                            current += 2;
                        }
                        else if (current == 0 && (CharAt(s, 1) == 'Y' || Substring(s, 1, 2) == "ES" || Substring(s, 1, 2) == "EP"
                                                  || Substring(s, 1, 2) == "EB" || Substring(s, 1, 2) == "EL" || Substring(s, 1, 2) == "EY"
                                                  || Substring(s, 1, 2) == "IB" || Substring(s, 1, 2) == "IL" || Substring(s, 1, 2) == "IN"
                                                  || Substring(s, 1, 2) == "IE" || Substring(s, 1, 2) == "EI" || Substring(s, 1, 2) == "ER"))
                        {
                            // An initial G before Y, or before one of these two-letter pairs,
                            // gives primary K and alternate J.
                            Append(primary, 'K');
                            Append(alternate, 'J');
                            current += 2;
                        }
                        else if ((Substring(s, current + 1, 2) == "ER" || CharAt(s, current + 1) == 'Y')
                                 && Substring(s, 0, 6) != "DANGER" && Substring(s, 0, 6) != "RANGER" && Substring(s, 0, 6) != "MANGER"
                                 && CharAt(s, current - 1) != 'E' && CharAt(s, current - 1) != 'I'
                                 && Substring(s, current - 1, 3) != "RGY" && Substring(s, current - 1, 3) != "OGY")
                        {
                            // GER or GY elsewhere also gives K/J. The exceptions are names
                            // starting DANGER, RANGER or MANGER, a G after E or I, and a G inside
                            // RGY or OGY.
                            Append(primary, 'K');
                            Append(alternate, 'J');
                            current += 2;
                        }
                        else if (CharAt(s, current + 1) == 'E' || CharAt(s, current + 1) == 'I' || CharAt(s, current + 1) == 'Y'
                                 || Substring(s, current - 1, 4) == "AGGI" || Substring(s, current - 1, 4) == "OGGI")
                        {
                            if (Substring(s, 0, 4) == "VAN " || Substring(s, 0, 3) == "VON" || Substring(s, 0, 3) == "SCH"
                                || Substring(s, current + 1, 2) == "ET")
                            {
                                Append(primary, alternate, 'K');
                            }
                            else
                            {
                                Append(primary, 'J');
                                if (Substring(s, current + 1, 4) == "IER ")
                                    Append(alternate, 'J');
                                else
                                    Append(alternate, 'K');
                            }
                            current += 2;
                        }
                        else
                        {
                            // Any other G is K, and a doubled G is consumed as one.
                            Append(primary, alternate, 'K');
                            current = CharAt(s, current + 1) == 'G' ? current + 2 : current + 1;
                        }
                        break;

                    case 'H':
                        // H is coded only at the start or after a vowel, and only before a vowel;
                        // the vowel after it is consumed with it. Anywhere else H is silent.
                        if ((current == 0 || IsVowel(CharAt(s, current - 1))) && IsVowel(CharAt(s, current + 1)))
                        {
                            Append(primary, alternate, 'H');
                            current += 2;
                        }
                        else
                        {
                            current++;
                        }
                        break;

                    case 'J':
                        if (Substring(s, current, 4) == "JOSE" || Substring(s, 0, 4) == "SAN ")
                        {
                            // JOSE anywhere, or a name starting "SAN ", lands here. An initial
                            // JOSE followed by a space, or the SAN prefix, gives H on both codes;
                            // other JOSE gives primary J and alternate H. Only the J is consumed,
                            // so OSE is coded by later cases.
                            if ((current == 0 && CharAt(s, current + 4) == ' ') || Substring(s, 0, 4) == "SAN ")
                            {
                                Append(primary, alternate, 'H');
                            }
                            else
                            {
                                Append(primary, 'J');
                                Append(alternate, 'H');
                            }
                            current++;
                        }
                        else
                        {
                            if (current == 0)
                            {
                                // An initial J gives primary J and alternate A.
                                Append(primary, 'J');
                                Append(alternate, 'A');
                            }
                            else if (IsVowel(CharAt(s, current - 1)) && !IsSlavoGermanic(s)
                                     && (CharAt(s, current + 1) == 'A' || CharAt(s, current + 1) == 'O'))
                            {
                                // Between a vowel and A or O, when IsSlavoGermanic(s) is false, J
                                // gives primary J and alternate H.
                                Append(primary, 'J');
                                Append(alternate, 'H');
                            }
                            else if (current == length - 1)
                            {
                                // A final J that reaches here adds J to the primary code only.
                                Append(primary, 'J');
                            }
                            else if (!IsSilentJ(CharAt(s, current + 1)) && !IsSilentJBefore(CharAt(s, current - 1)))
                            {
                                // Otherwise J is coded on both codes unless the next letter is in
                                // IsSilentJ's set or the letter before it is S, K or L; in those
                                // cases it adds nothing.
                                Append(primary, alternate, 'J');
                            }
                            // A doubled J is consumed as one, whichever branch ran above.
                            if (CharAt(s, current + 1) == 'J')
                                current += 2;
                            else
                                current++;
                        }
                        break;

                    case 'K':
                        Append(primary, alternate, 'K');
                        // A doubled K is consumed as one.
                        current = CharAt(s, current + 1) == 'K' ? current + 2 : current + 1;
                        break;

                    case 'L':
                        if (CharAt(s, current + 1) == 'L')
                        {
                            // LL sitting at length - 3 inside ILLO, ILLA or ALLE, or ALLE in a
                            // name ending AS, OS, A or O, gives L to the primary code only. In
                            // CABRILLO the LL starts at index 5 = 8 - 3 inside ILLO.
                            if ((current == length - 3
                                 && (Substring(s, current - 1, 4) == "ILLO" || Substring(s, current - 1, 4) == "ILLA" || Substring(s, current - 1, 4) == "ALLE"))
                                || ((Substring(s, length - 2, 2) == "AS" || Substring(s, length - 2, 2) == "OS" || CharAt(s, length - 1) == 'A' || CharAt(s, length - 1) == 'O')
                                    && Substring(s, current - 1, 4) == "ALLE"))
                            {
                                Append(primary, 'L');
                                current += 2;
                            }
                            else
                            {
                                // Any other LL is one L on both codes.
                                Append(primary, alternate, 'L');
                                current += 2;
                            }
                        }
                        else
                        {
                            Append(primary, alternate, 'L');
                            current++;
                        }
                        break;

                    case 'M':
                        // M consumes the next letter too when it is a final B after UM, as in
                        // DUMB, or a B before ER, as in UMBER, and also in MM. For DUMB, the M at
                        // 2 has current + 1 = 3 = length - 1, so the result is "TM".
                        if ((Substring(s, current - 1, 3) == "UMB" && (current + 1 == length - 1 || Substring(s, current + 2, 2) == "ER"))
                            || CharAt(s, current + 1) == 'M')
                        {
                            Append(primary, alternate, 'M');
                            current += 2;
                        }
                        else
                        {
                            Append(primary, alternate, 'M');
                            current++;
                        }
                        break;

                    case 'N':
                        Append(primary, alternate, 'N');
                        // A doubled N is consumed as one.
                        current = CharAt(s, current + 1) == 'N' ? current + 2 : current + 1;
                        break;

                    case 'Ñ':
                        // Ñ is read as N.
                        Append(primary, alternate, 'N');
                        current++;
                        break;

                    case 'P':
                        if (CharAt(s, current + 1) == 'H')
                        {
                            // PH is F on both codes.
                            Append(primary, alternate, 'F');
                            current += 2;
                        }
                        else
                        {
                            Append(primary, alternate, 'P');
                            // A following P or B is absorbed into this P.
                            current = (CharAt(s, current + 1) == 'P' || CharAt(s, current + 1) == 'B') ? current + 2 : current + 1;
                        }
                        break;

                    case 'Q':
                        Append(primary, alternate, 'K');
                        // Q is K; QQ is consumed as one.
                        current = CharAt(s, current + 1) == 'Q' ? current + 2 : current + 1;
                        break;

                    case 'R':
                        // A final R after IE, with no ME or MA right before the IE and when
                        // IsSlavoGermanic(s) is false, goes to the alternate code only. In short
                        // names that lookup gets a negative start and returns empty, so that part
                        // passes: PIER gives ("P", "PR").
                        if (current == length - 1 && !IsSlavoGermanic(s)
                            && Substring(s, current - 2, 2) == "IE"
                            && (Substring(s, current - 4, 2) != "ME" && Substring(s, current - 4, 2) != "MA"))
                        {
                            Append(alternate, 'R');
                        }
                        else
                        {
                            Append(primary, alternate, 'R');
                        }
                        // RR is consumed as one, whichever code took the R.
                        current = CharAt(s, current + 1) == 'R' ? current + 2 : current + 1;
                        break;

                    case 'S':
                        // An S inside ISL or YSL is silent, as in CARLISLE.
                        if (Substring(s, current - 1, 3) == "ISL" || Substring(s, current - 1, 3) == "YSL")
                        {
                            current++;
                        }
                        else if (current == 0 && Substring(s, 0, 5) == "SUGAR")
                        {
                            // An initial SUGAR gives primary X and alternate S; only the S is
                            // consumed.
                            Append(primary, 'X');
                            Append(alternate, 'S');
                            current++;
                        }
                        else if (Substring(s, current, 2) == "SH")
                        {
                            // SH is X, except before HEIM, HOEK, HOLM or HOLZ, where it stays S;
                            // both letters are consumed.
                            if (Substring(s, current + 1, 4) == "HEIM" || Substring(s, current + 1, 4) == "HOEK" || Substring(s, current + 1, 4) == "HOLM" || Substring(s, current + 1, 4) == "HOLZ")
                            {
                                Append(primary, alternate, 'S');
                            }
                            else
                            {
                                Append(primary, alternate, 'X');
                            }
                            current += 2;
                        }
                        else if (Substring(s, current, 3) == "SIO" || Substring(s, current, 3) == "SIA" || Substring(s, current, 4) == "SIAN")
                        {
                            // SIO and SIA give primary S and alternate X, or S on both codes when
                            // IsSlavoGermanic(s) is true; three letters are consumed.
                            if (!IsSlavoGermanic(s))
                            {
                                Append(primary, 'S');
                                Append(alternate, 'X');
                            }
                            else
                            {
                                Append(primary, alternate, 'S');
                            }
                            current += 3;
                        }
                        else if ((current == 0 && (CharAt(s, current + 1) == 'M' || CharAt(s, current + 1) == 'N' || CharAt(s, current + 1) == 'L' || CharAt(s, current + 1) == 'W'))
                                 || CharAt(s, current + 1) == 'Z')
                        {
                            // An initial S before M, N, L or W, or an S before Z anywhere, gives
                            // primary S and alternate X. SZ is consumed as a pair.
                            Append(primary, 'S');
                            Append(alternate, 'X');
                            if (CharAt(s, current + 1) == 'Z')
                                current += 2;
                            else
                                current++;
                        }
                        else if (Substring(s, current, 2) == "SC")
                        {
                            if (CharAt(s, current + 2) == 'H')
                            {
                                // SCH followed by OO, ER, EN, UY, ED or EM: ER and EN give primary
                                // X and alternate SK, and the rest give SK on both codes, as in
                                // SCHOOL.
                                if (Substring(s, current + 3, 2) == "OO" || Substring(s, current + 3, 2) == "ER" || Substring(s, current + 3, 2) == "EN" || Substring(s, current + 3, 2) == "UY" || Substring(s, current + 3, 2) == "ED" || Substring(s, current + 3, 2) == "EM")
                                {
                                    if (Substring(s, current + 3, 2) == "ER" || Substring(s, current + 3, 2) == "EN")
                                    {
                                        Append(primary, 'X');
                                        Append(alternate, 'S');
                                        Append(alternate, 'K');
                                    }
                                    else
                                    {
                                        Append(primary, alternate, 'S');
                                        Append(primary, alternate, 'K');
                                    }
                                    current += 3;
                                }
                                else
                                {
                                    // For other SCH at the start, index 3 is the letter after SCH.
                                    // If it is a consonant other than W, primary gets X and
                                    // alternate S, so SCHNEIDER starts with X/S. Otherwise X goes
                                    // on both codes.
                                    if (current == 0 && !IsVowel(CharAt(s, 3)) && CharAt(s, 3) != 'W')
                                    {
                                        Append(primary, 'X');
                                        Append(alternate, 'S');
                                    }
                                    else
                                    {
                                        Append(primary, alternate, 'X');
                                    }
                                    current += 3;
                                }
                            }
                            else if (CharAt(s, current + 2) == 'I' || CharAt(s, current + 2) == 'E' || CharAt(s, current + 2) == 'Y')
                            {
                                // SCI, SCE and SCY are S, with the vowel consumed too.
                                Append(primary, alternate, 'S');
                                current += 3;
                            }
                            else
                            {
                                // SC before any other letter is SK, and three letters are
                                // consumed.
                                Append(primary, alternate, 'S');
                                Append(primary, alternate, 'K');
                                current += 3;
                            }
                        }
                        else
                        {
                            // A final S after AI or OI is silent, so DUBOIS codes to "TP".
                            if (current == length - 1 && (Substring(s, current - 2, 2) == "AI" || Substring(s, current - 2, 2) == "OI"))
                            {
                                current++;
                            }
                            else
                            {
                                Append(primary, alternate, 'S');
                                // Any other S is S on both codes; SS and SZ are consumed as one.
                                current = (CharAt(s, current + 1) == 'S' || CharAt(s, current + 1) == 'Z') ? current + 2 : current + 1;
                            }
                        }
                        break;

                    case 'T':
                        if (Substring(s, current, 4) == "TION")
                        {
                            // TION is X; the cursor stops on the N so that it is coded next.
                            Append(primary, alternate, 'X');
                            current += 3;
                        }
                        else if (Substring(s, current, 3) == "TIA" || Substring(s, current, 3) == "TCH")
                        {
                            // TIA and TCH are X, with all three letters consumed.
                            Append(primary, alternate, 'X');
                            current += 3;
                        }
                        else if (Substring(s, current, 2) == "TH" || Substring(s, current, 3) == "TTH")
                        {
                            // TH and TTH give T before OM or AM, or in names starting "VAN ", VON
                            // or SCH. Otherwise the primary code gets the character '0' and the
                            // alternate T. Only two letters are consumed, so for TTH the H is then
                            // silent after T.
                            if (Substring(s, current + 2, 2) == "OM" || Substring(s, current + 2, 2) == "AM"
                                || Substring(s, 0, 4) == "VAN " || Substring(s, 0, 3) == "VON" || Substring(s, 0, 3) == "SCH")
                            {
                                Append(primary, alternate, 'T');
                            }
                            else
                            {
                                Append(primary, '0');
                                Append(alternate, 'T');
                            }
                            current += 2;
                        }
                        else
                        {
                            Append(primary, alternate, 'T');
                            // TT and TD are one T.
                            current = (CharAt(s, current + 1) == 'T' || CharAt(s, current + 1) == 'D') ? current + 2 : current + 1;
                        }
                        break;

                    case 'V':
                        // V is F; VV is consumed as one.
                        Append(primary, alternate, 'F');
                        current = CharAt(s, current + 1) == 'V' ? current + 2 : current + 1;
                        break;

                    case 'W':
                        if (Substring(s, current, 2) == "WR")
                        {
                            // WR anywhere is R, with both letters consumed.
                            Append(primary, alternate, 'R');
                            current += 2;
                        }
                        else if (current == 0 && (IsVowel(CharAt(s, current + 1)) || Substring(s, current, 2) == "WH"))
                        {
                            // An initial W before a vowel gives primary A and alternate F; an
                            // initial WH gives A on both codes. Only the W is consumed, and the H
                            // then falls silent because W is not a vowel. WALSH codes to ("ALX",
                            // "FLX").
                            if (IsVowel(CharAt(s, current + 1)))
                            {
                                Append(primary, 'A');
                                Append(alternate, 'F');
                            }
                            else
                            {
                                Append(primary, alternate, 'A');
                            }
                            current++;
                        }
                        else if ((current == length - 1 && IsVowel(CharAt(s, current - 1)))
                                 || Substring(s, current - 1, 5) == "EWSKI" || Substring(s, current - 1, 5) == "EWSKY"
                                 || Substring(s, current - 1, 5) == "OWSKI" || Substring(s, current - 1, 5) == "OWSKY"
                                 || Substring(s, 0, 3) == "SCH")
                        {
                            // A final W after a vowel, a W inside EWSKI, EWSKY, OWSKI or OWSKY, or
                            // any W in a name starting SCH adds F to the alternate code only.
                            Append(alternate, 'F');
                            current++;
                        }
                        else
                        {
                            // Any other W is silent.
                            current++;
                        }
                        break;

                    case 'X':
                        // A final X after IAU, EAU, AU or OU is silent, as in BREAUX; any other X
                        // is KS on both codes.
                        if (!(current == length - 1 &&
                              (Substring(s, current - 3, 3) == "IAU" || Substring(s, current - 3, 3) == "EAU"
                               || Substring(s, current - 2, 2) == "AU" || Substring(s, current - 2, 2) == "OU")))
                        {
                            Append(primary, alternate, 'K');
                            Append(primary, alternate, 'S');
                        }
                        // A following C or X is absorbed into this X.
                        current = CharAt(s, current + 1) == 'C' || CharAt(s, current + 1) == 'X' ? current + 2 : current + 1;
                        break;

                    case 'Z':
                        // ZH is J on both codes.
                        if (CharAt(s, current + 1) == 'H')
                        {
                            Append(primary, alternate, 'J');
                            current += 2;
                        }
                        else
                        {
                            // Any other Z is S; ZZ is consumed as one.
                            Append(primary, alternate, 'S');
                            current = CharAt(s, current + 1) == 'Z' ? current + 2 : current + 1;
                        }
                        break;

                    default:
                        // Digits, punctuation, inner spaces and letters with no case of their own
                        // are skipped without adding code.
                        current++;
                        break;
                }
            }

            // Truncate returns at most the first four characters of each builder.
            return (Truncate(primary), Truncate(alternate));
        }

        /// <summary>
        /// True when two surnames sound the same — exact code match, or code match on
        /// either primary or alternate sounds. A surname with no encodable letters on
        /// either side returns false (so we don't accidentally bucket every weird string
        /// with every other weird string on the empty code).
        /// </summary>
        public static bool AreLikelyVariants(string? a, string? b)
        {
            (string aPrimary, string aAlt) = Compute(a);
            (string bPrimary, string bAlt) = Compute(b);
            // These two guards run before any comparison; after them each name has at least one
            // non-empty code.
            if (string.IsNullOrEmpty(aPrimary) && string.IsNullOrEmpty(aAlt)) return false;
            if (string.IsNullOrEmpty(bPrimary) && string.IsNullOrEmpty(bAlt)) return false;
            // Each non-empty code of a is compared with both codes of b, so up to four pairings
            // are tested. SMITH ("SM0", "XMT") and SCHMIDT ("XMT", "SMT") match because SMITH's
            // alternate equals SCHMIDT's primary.
            return (!string.IsNullOrEmpty(aPrimary) && (aPrimary == bPrimary || aPrimary == bAlt))
                || (!string.IsNullOrEmpty(aAlt) && (aAlt == bPrimary || aAlt == bAlt));
        }

        // ─── helpers ────────────────────────────────────────────────────────

        private static char CharAt(string s, int index) =>
            (index >= 0 && index < s.Length) ? s[index] : '\0';

        /// <summary>
        /// Clips the slice at the end of the string and returns empty for a negative or
        /// past-the-end start, so rules can test patterns near either edge without bounds checks. A
        /// clipped result is shorter than the literal it is compared with and so never equals it.
        /// For "AB", Substring(1, 4) is "B".
        /// </summary>
        private static string Substring(string s, int start, int length)
        {
            if (start < 0 || start >= s.Length || length <= 0) return string.Empty;
            int end = Math.Min(s.Length, start + length);
            return s.Substring(start, end - start);
        }

        /// <summary>
        /// Y counts as a vowel here, just as in the vowel case of Compute.
        /// </summary>
        private static bool IsVowel(char c) =>
            c == 'A' || c == 'E' || c == 'I' || c == 'O' || c == 'U' || c == 'Y';

        /// <summary>
        /// Scans the whole uppercased name, so a single W or K anywhere changes how G, J, R and S
        /// are coded.
        /// </summary>
        private static bool IsSlavoGermanic(string word) =>
            word.IndexOf('W') >= 0 || word.IndexOf('K') >= 0 || word.IndexOf("CZ", StringComparison.Ordinal) >= 0
            || word.IndexOf("WITZ", StringComparison.Ordinal) >= 0;

        /// <summary>
        /// Called only from the CH rules, where it tests the letter after CH against L, R, N, M, B,
        /// H, F, V, W and space.
        /// </summary>
        private static bool IsSlavoGermanic(char c) =>
            c == 'L' || c == 'R' || c == 'N' || c == 'M' || c == 'B' || c == 'H' || c == 'F' || c == 'V' || c == 'W' || c == ' ';

        /// <summary>True when the letter after a 'J' leaves the 'J' uncoded.</summary>
        private static bool IsSilentJ(char next) =>
            next == 'L' || next == 'T' || next == 'K' || next == 'S' || next == 'N' || next == 'M' || next == 'B' || next == 'Z';

        /// <summary>
        /// Letters that, when they come right before a J, keep it out of both codes in the last J
        /// branch.
        /// </summary>
        private static bool IsSilentJBefore(char prev) =>
            prev == 'S' || prev == 'K' || prev == 'L';

        /// <summary>
        /// Each builder is checked on its own, so once one is full a shared append still grows the
        /// other.
        /// </summary>
        private static void Append(StringBuilder primary, StringBuilder alternate, char c)
        {
            if (primary.Length < MaxCodeLength) primary.Append(c);
            if (alternate.Length < MaxCodeLength) alternate.Append(c);
        }

        /// <summary>
        /// Appends to one code only, under the same cap.
        /// </summary>
        private static void Append(StringBuilder b, char c)
        {
            if (b.Length < MaxCodeLength) b.Append(c);
        }

        /// <summary>
        /// Copies at most MaxCodeLength characters from the builder.
        /// </summary>
        private static string Truncate(StringBuilder b) =>
            b.Length > MaxCodeLength ? b.ToString(0, MaxCodeLength) : b.ToString();
    }
}
