/*
 * Turns a string into a QR code module matrix at error-correction level M, in byte mode, for
 * versions 1 to 10. Encode converts the text to UTF-8 bytes, picks the smallest version whose
 * capacity fits, and hands both to Model. Model gets its codewords from CreateData and
 * CreateBytes, which pack and pad the bit stream, split it into Reed–Solomon blocks, derive check
 * bytes with the GF(256) Polynomial arithmetic and interleave them. It then draws the fixed
 * patterns, fills the free cells in zigzag order, scores all eight masks with LostPoint and
 * renders the cheapest one. The static constructor fills the field tables before any of this runs.
 */
using System.Text;

namespace VelsaNia.Engine.Donation;

/// <summary>
/// Minimal QR code encoder: byte mode, verze 1–10, úroveň korekce M.
/// </summary>
public static class QrEncoder
{
    /// <summary>Spočítá matici bitů (true = tmavý modul) pro daný text.</summary>
    public static bool[][] Encode(string text)
    {
        // ChooseVersion counts the text's own UTF-8 bytes and reserves three more, exactly the
        // size of the prefix ToParsedData may add; CreateData still checks the final bit length
        // against the block capacity and throws if it is exceeded.
        var data = ToParsedData(text);
        var version = ChooseVersion(text);
        var model = new Model(version, data);
        return model.MakeBest();
    }

    /// <summary>
    /// Returns the smallest version whose byte-mode capacity at level M holds the text plus three
    /// bytes. Example: 20 ASCII characters need 23, more than 14 but within 26, so version 2; more
    /// than 210 bytes fits no version and throws.
    /// </summary>
    private static int ChooseVersion(string text)
    {
        // Kapacity (byte mode) pro M, verze 1–10: 14, 26, 42, 62, 84, 106, 122, 152, 180, 213
        var capacity = new[] { 14, 26, 42, 62, 84, 106, 122, 152, 180, 213 };
        var bytes = Encoding.UTF8.GetByteCount(text);
        for (var v = 1; v <= capacity.Length; v++)
            if (capacity[v - 1] >= bytes + 3)
                return v;

        throw new InvalidOperationException("Text se nevejde do QR verze 10 — na SPD platbu bohatě stačí.");
    }

    // ------------------------------------------------------------------
    // Převod na byty (UTF-8) a konstrukce datového proudu QR
    // ------------------------------------------------------------------
    private static byte[] ToParsedData(string text)
    {
        // Each UTF-16 char is encoded into 1–3 bytes and each surrogate pair into the 4 bytes of
        // its code point, so the list grows past text.Length only when some char took more than one byte.
        var list = new List<byte>(text.Length + 3);
        // The masks select the 6-bit groups that follow the lead byte; for example 'é' (233)
        // becomes 192|3 = 0xC3 and 128|41 = 0xA9. A lone surrogate is not a pair, so it takes the
        // three-byte branch with its own value.
        for (var index = 0; index < text.Length; index++)
        {
            int code = text[index];

            if (char.IsSurrogatePair(text, index))
            {
                // Combines both halves into one code point and moves index onto the low surrogate,
                // so the loop's own increment lands on the next character.
                code = char.ConvertToUtf32(text[index], text[++index]);
                // Lead byte 11110 with the top three bits; the next three bytes carry bits 12–17,
                // 6–11 and 0–5, each under the 10 continuation prefix.
                list.Add((byte)(240 | (code >> 18)));
                list.Add((byte)(128 | ((code & 258048) >> 12)));
                list.Add((byte)(128 | ((code & 4032) >> 6)));
                list.Add((byte)(128 | (code & 63)));
            }
            else if (code >= 2048)
            {
                // Lead byte 1110 with bits 12–15, then bits 6–11 and 0–5.
                list.Add((byte)(224 | ((code & 61440) >> 12)));
                list.Add((byte)(128 | ((code & 4032) >> 6)));
                list.Add((byte)(128 | (code & 63)));
            }
            else if (code >= 128)
            {
                list.Add((byte)(192 | ((code & 1984) >> 6)));
                list.Add((byte)(128 | (code & 63)));
            }
            else
            {
                list.Add((byte)code);
            }
        }
        // BOM jen tehdy, když text není čistě ASCII.
        if (list.Count != text.Length)
            list.InsertRange(0, new byte[] { 0xEF, 0xBB, 0xBF });
        return list.ToArray();
    }

    // ------------------------------------------------------------------
    // Matematika nad GF(256)
    // ------------------------------------------------------------------
    private static readonly int[] ExpTable = new int[256];
    /// <summary>
    /// ExpTable[i] holds α^i and LogTable inverts it; LogTable[0] is never read because Glog
    /// rejects zero.
    /// </summary>
    private static readonly int[] LogTable = new int[256];

    static QrEncoder()
    {
        // Every later power XORs four earlier ones, which is multiplication by α reduced by
        // x^8+x^4+x^3+x^2+1; e.g. ExpTable[8] = 16^8^4^1 = 29.
        for (var i = 0; i < 8; i++) ExpTable[i] = 1 << i;
        for (var i = 8; i < 256; i++)
            ExpTable[i] = ExpTable[i - 4] ^ ExpTable[i - 5] ^ ExpTable[i - 6] ^ ExpTable[i - 8];
        // Only 255 entries are inverted because the powers repeat from 255 on, so each nonzero
        // byte gets exactly one logarithm in 0..254.
        for (var i = 0; i < 255; i++) LogTable[ExpTable[i]] = i;
    }

    private static int Glog(int n)
    {
        if (n < 1) throw new ArgumentOutOfRangeException(nameof(n));
        return LogTable[n];
    }

    /// <summary>
    /// Reduces any exponent into 0..255 by steps of 255, so sums and differences of logarithms from
    /// Multiply and Mod can be passed straight in; e.g. 300 becomes 45 and -10 becomes 245.
    /// </summary>
    private static int Gexp(int n)
    {
        while (n < 0) n += 255;
        while (n >= 256) n -= 255;
        return ExpTable[n];
    }

    private sealed class Polynomial
    {
        private readonly int[] _num;

        /// <summary>
        /// Coefficients are stored highest degree first. Leading zeros are dropped and shift zeros
        /// are appended, which multiplies by x^shift; CreateBytes uses this to make room for the
        /// check bytes.
        /// </summary>
        public Polynomial(int[] num, int shift)
        {
            var offset = 0;
            while (offset < num.Length && num[offset] == 0) offset++;

            _num = new int[num.Length - offset + shift];
            Array.Copy(num, offset, _num, 0, num.Length - offset);
        }

        public int Length => _num.Length;

        public int Get(int i) => _num[i];

        /// <summary>
        /// Each pair of terms multiplies by adding logarithms and accumulates with XOR, the field's
        /// addition.
        /// </summary>
        public Polynomial Multiply(Polynomial e)
        {
            var num = new int[Length + e.Length - 1];
            for (var i = 0; i < Length; i++)
                for (var j = 0; j < e.Length; j++)
                    num[i + j] ^= Gexp(Glog(Get(i)) + Glog(e.Get(j)));
            return new Polynomial(num, 0);
        }

        /// <summary>
        /// Long division: each call scales e so its leading coefficient matches this one, XORs it
        /// in to cancel index 0, lets the constructor strip the new leading zeros and recurses
        /// until the remainder is shorter than e.
        /// </summary>
        public Polynomial Mod(Polynomial e)
        {
            if (Length - e.Length < 0) return this;

            var ratio = Glog(Get(0)) - Glog(e.Get(0));
            var num = new int[Length];
            for (var i = 0; i < Length; i++) num[i] = Get(i);
            for (var i = 0; i < e.Length; i++) num[i] ^= Gexp(Glog(e.Get(i)) + ratio);
            return new Polynomial(num, 0).Mod(e);
        }
    }

    /// <summary>
    /// Builds the generator (x+α^0)(x+α^1)…(x+α^(ecCount−1)) with ecCount+1 coefficients; in this
    /// field subtraction equals addition.
    /// </summary>
    private static Polynomial ErrorCorrectPolynomial(int ecCount)
    {
        var a = new Polynomial(new[] { 1 }, 0);
        for (var i = 0; i < ecCount; i++)
            a = a.Multiply(new Polynomial(new[] { 1, Gexp(i) }, 0));
        return a;
    }

    // ------------------------------------------------------------------
    // Reed–Solomonovy bloky, tabulka kapacit a interleaving
    // ------------------------------------------------------------------
    // Úroveň M, verze 1–10. [počet bloků, celkem bajtů v bloku, datových bajtů v bloku] pro skupiny.
    private static readonly int[][] RsBlocksM =
    {
        new[] { 1, 26, 16 }, new[] { 1, 44, 28 }, new[] { 1, 70, 44 },
        new[] { 2, 50, 32 }, new[] { 2, 67, 43 }, new[] { 4, 43, 27 },
        new[] { 4, 49, 31 }, new[] { 2, 60, 38, 2, 61, 39 }, new[] { 3, 58, 36, 2, 59, 37 },
        new[] { 4, 69, 43, 1, 70, 44 },
    };

    /// <summary>
    /// Expands the RsBlocksM row, listed as groups of count, total bytes and data bytes, into one
    /// (total, data) pair per block. Example: version 8 yields two (60, 38) and two (61, 39)
    /// blocks, 154 data bytes in all.
    /// </summary>
    private static List<(int totalCount, int dataCount)> GetRsBlocks(int version)
    {
        var groups = RsBlocksM[version - 1];
        var list = new List<(int, int)>();
        for (var i = 0; i < groups.Length; i += 3)
            for (var j = 0; j < groups[i]; j++)
                list.Add((groups[i + 1], groups[i + 2]));
        return list;
    }

    /// <summary>
    /// The stream starts with mode indicator 0100 for byte mode and a count field of 8 bits below
    /// version 10 or 16 bits at version 10, then each payload byte most significant bit first.
    /// </summary>
    private static byte[] CreateData(int version, byte[] data)
    {
        var rsBlocks = GetRsBlocks(version);
        var buffer = new BitBuffer();
        buffer.Put(4, 4); // byte mode
        buffer.Put(data.Length, version < 10 ? 8 : 16);
        foreach (var b in data) buffer.Put(b, 8);

        // Kapacita datových bitů
        var rsDataBytes = rsBlocks.Sum(b => b.dataCount) * 8;
        // rsDataBytes counts bits: all blocks' data bytes times eight, e.g. 128 for version 1.
        // When fewer than four bits remain, the terminator is left out entirely rather than
        // shortened.
        if (buffer.LengthInBits > rsDataBytes)
            throw new InvalidOperationException(
                $"Přetečení dat QR kódu ({buffer.LengthInBits} > {rsDataBytes}).");

        // Terminátor (nejvýše 4 bity)
        if (buffer.LengthInBits + 4 <= rsDataBytes)
            buffer.Put(0, 4);
        // Zarovnání na bajt
        while (buffer.LengthInBits % 8 != 0) buffer.PutBit(false);
        // Vycpávka
        const int pad0 = 0xEC, pad1 = 0x11;
        // Pads with alternating 0xEC and 0x11 until full. Example: version 1 with 5 payload bytes
        // has 4+8+40 = 52 bits, 56 after the terminator, and nine pad bytes EC 11 EC 11 EC 11 EC
        // 11 EC reach 128.
        while (buffer.LengthInBits < rsDataBytes)
        {
            buffer.Put(pad0, 8);
            if (buffer.LengthInBits >= rsDataBytes) break;
            buffer.Put(pad1, 8);
        }

        return CreateBytes(buffer, rsBlocks);
    }

    /// <summary>
    /// Cuts the padded stream into blocks in order, derives each block's check bytes, then
    /// interleaves: byte i of every block's data in block order, and afterwards byte i of every
    /// block's check bytes.
    /// </summary>
    private static byte[] CreateBytes(BitBuffer buffer, List<(int totalCount, int dataCount)> rsBlocks)
    {
        var offset = 0;
        var maxDcCount = 0;
        var maxEcCount = 0;
        var dcData = new int[rsBlocks.Count][];
        var ecData = new int[rsBlocks.Count][];

        for (var r = 0; r < rsBlocks.Count; r++)
        {
            // Item2 is the data count and Item1 the total, so the difference is the check byte
            // count, e.g. 26 − 16 = 10 for version 1.
            var dcCount = rsBlocks[r].Item2;
            var ecCount = rsBlocks[r].Item1 - dcCount;

            maxDcCount = Math.Max(maxDcCount, dcCount);
            maxEcCount = Math.Max(maxEcCount, ecCount);

            dcData[r] = new int[dcCount];
            for (var i = 0; i < dcCount; i++)
                dcData[r][i] = 0xFF & buffer.Bytes[i + offset];
            offset += dcCount;

            var rsPoly = ErrorCorrectPolynomial(ecCount);
            var rawPoly = new Polynomial(dcData[r], rsPoly.Length - 1);
            var modPoly = rawPoly.Mod(rsPoly);
            ecData[r] = new int[rsPoly.Length - 1];
            for (var i = 0; i < ecData[r].Length; i++)
            {
                // The remainder loses its leading zeros and can be shorter than ecCount; negative
                // indexes become leading zero bytes so the check bytes stay right-aligned.
                var modIndex = i + modPoly.Length - ecData[r].Length;
                ecData[r][i] = modIndex >= 0 ? modPoly.Get(modIndex) : 0;
            }
        }

        var data = new byte[rsBlocks.Sum(b => b.Item1)];
        var index = 0;
        // Exhausted blocks are skipped, so in version 8 the last data round takes index 38 only
        // from the two 39-byte blocks.
        for (var i = 0; i < maxDcCount; i++)
            for (var r = 0; r < rsBlocks.Count; r++)
                if (i < dcData[r].Length) data[index++] = (byte)dcData[r][i];
        for (var i = 0; i < maxEcCount; i++)
            for (var r = 0; r < rsBlocks.Count; r++)
                if (i < ecData[r].Length) data[index++] = (byte)ecData[r][i];

        return data;
    }

    // ------------------------------------------------------------------
    // Bitový buffer
    // ------------------------------------------------------------------
    private sealed class BitBuffer
    {
        /// <summary>
        /// Bytes gains a zero byte whenever LengthInBits enters a new byte, so Bytes.Count is
        /// always LengthInBits / 8 rounded up.
        /// </summary>
        public readonly List<byte> Bytes = new();
        public int LengthInBits;

        public void Put(int num, int length)
        {
            // Writes the low length bits of num, highest first; higher bits of num are ignored,
            // e.g. Put(4, 4) writes 0100.
            for (var i = 0; i < length; i++) PutBit(((num >> (length - i - 1)) & 1) == 1);
        }

        public void PutBit(bool bit)
        {
            var bufIndex = LengthInBits / 8;
            if (Bytes.Count <= bufIndex) Bytes.Add(0);
            if (bit) Bytes[bufIndex] |= (byte)(0x80 >> (LengthInBits % 8));
            LengthInBits++;
        }
    }

    // ------------------------------------------------------------------
    // Model QR (mapa bitů, vzory, maskování, penalizace)
    // ------------------------------------------------------------------
    private sealed class Model
    {
        /// <summary>
        /// Cells start null; fixed patterns are written first and MapData fills only cells still
        /// null, so the order of calls in MakeImpl decides which cells carry data.
        /// </summary>
        private readonly int _version;
        private readonly byte[] _dataCache;
        private readonly int _count;
        private const int EccM = 0; // Error Correction Code level M
        private bool?[][] _modules = null!;

        public Model(int version, byte[] data)
        {
            _version = version;
            // Side length grows by four per version: 21 for version 1, 57 for version 10.
            _count = version * 4 + 17;
            _dataCache = CreateData(version, data);
        }

        /// <summary>
        /// Renders each mask with format and version cells forced light, keeps the lowest penalty
        /// (the earliest on ties, since the comparison is strict), then renders the winner again
        /// with its real format and version bits.
        /// </summary>
        public bool[][] MakeBest()
        {
            var minLostPoint = 0.0;
            var bestPattern = 0;
            for (var i = 0; i < 8; i++)
            {
                MakeImpl(true, i);
                var lostPoint = LostPoint();
                if (i == 0 || minLostPoint > lostPoint)
                {
                    minLostPoint = lostPoint;
                    bestPattern = i;
                }
            }
            MakeImpl(false, bestPattern);

            var result = new bool[_count][];
            for (var r = 0; r < _count; r++)
            {
                result[r] = new bool[_count];
                for (var c = 0; c < _count; c++) result[r][c] = _modules[r][c] ?? false;
            }
            return result;
        }

        private bool IsDark(int row, int col) => _modules[row][col] ?? false;

        private void MakeImpl(bool test, int maskPattern)
        {
            _modules = new bool?[_count][];
            for (var r = 0; r < _count; r++) _modules[r] = new bool?[_count];

            // The alignment step skips centres already set by a finder and the timing step fills
            // only null cells, so both must follow the finders; type and version cells must be set
            // before MapData so it skips them.
            SetupPositionProbePattern(0, 0);
            SetupPositionProbePattern(_count - 7, 0);
            SetupPositionProbePattern(0, _count - 7);
            SetupPositionAdjustPattern();
            SetupTimingPattern();
            SetupTypeInfo(test, maskPattern);
            if (_version >= 7) SetupTypeNumber(test);
            MapData(_dataCache, maskPattern);
        }

        /// <summary>
        /// Draws a 7×7 finder from (row, col) with a one-module light border, since offsets −1 and
        /// 7 meet none of the conditions; border cells outside the matrix are skipped.
        /// </summary>
        private void SetupPositionProbePattern(int row, int col)
        {
            for (var r = -1; r <= 7; r++)
            {
                if (row + r <= -1 || _count <= row + r) continue;
                for (var c = -1; c <= 7; c++)
                {
                    if (col + c <= -1 || _count <= col + c) continue;
                    _modules[row + r][col + c] =
                        (r is >= 0 and <= 6 && (c is 0 or 6))
                        || (c is >= 0 and <= 6 && (r is 0 or 6))
                        || (r is >= 2 and <= 4 && c is >= 2 and <= 4);
                }
            }
        }

        private void SetupPositionAdjustPattern()
        {
            // Every row/column pair of centres is a candidate. Example: version 2 has {6, 18}, and
            // only (18, 18) is drawn because the other three centres already lie in finder cells.
            var pos = QrEncoder.PatternPositions[_version - 1];
            foreach (var row in pos)
                foreach (var col in pos)
                {
                    if (_modules[row][col] != null) continue;
                    for (var r = -2; r <= 2; r++)
                        for (var c = -2; c <= 2; c++)
                            _modules[row + r][col + c] =
                                (r == -2 || r == 2 || c == -2 || c == 2 || (r == 0 && c == 0));
                }
        }

        private void SetupTimingPattern()
        {
            // Row 6 and column 6 alternate between the finders, dark on even indexes from 8 on.
            for (var r = 8; r < _count - 8; r++)
            {
                if (_modules[r][6] == null) _modules[r][6] = (r % 2 == 0);
                if (_modules[6][r] == null) _modules[6][r] = (r % 2 == 0);
            }
        }

        /// <summary>
        /// Format data is the two level bits for M (zero) and the three mask bits, BCH-protected to
        /// 15 bits. In test mode the cells are set light, not left null, so MapData still avoids
        /// them.
        /// </summary>
        private void SetupTypeInfo(bool test, int maskPattern)
        {
            var data = (EccM << 3) | maskPattern;
            var bits = QrEncoder.BchTypeInfo(data);

            // Down column 8: bits 0–5 in rows 0–5, bits 6–7 in rows 7–8 to step over the timing
            // row, bits 8–14 in the bottom seven rows.
            for (var i = 0; i < 15; i++)
            {
                var mod = !test && ((bits >> i) & 1) == 1;
                if (i < 6) _modules[i][8] = mod;
                else if (i < 8) _modules[i + 1][8] = mod;
                else _modules[_count - 15 + i][8] = mod;
            }
            // Along row 8: bits 0–7 from the right edge inward, bit 8 at column 7, bits 9–14 at
            // columns 5 down to 0, skipping the timing column.
            for (var i = 0; i < 15; i++)
            {
                var mod = !test && ((bits >> i) & 1) == 1;
                if (i < 8) _modules[8][_count - i - 1] = mod;
                else if (i < 9) _modules[8][15 - i] = mod;
                else _modules[8][15 - i - 1] = mod;
            }

            _modules[_count - 8][8] = !test;
        }

        /// <summary>
        /// 18 bits fill rows 0–5 of columns count−11 to count−9, left of the top-right finder, with
        /// a transposed copy above the bottom-left finder.
        /// </summary>
        private void SetupTypeNumber(bool test)
        {
            var bits = QrEncoder.BchTypeNumber(_version);
            for (var i = 0; i < 18; i++)
            {
                var mod = !test && ((bits >> i) & 1) == 1;
                _modules[i / 3][i % 3 + _count - 8 - 3] = mod;
                _modules[i % 3 + _count - 8 - 3][i / 3] = mod;
            }
        }

        private static bool Mask(int pattern, int r, int c) => pattern switch
        {
            0 => (r + c) % 2 == 0,
            1 => r % 2 == 0,
            2 => c % 3 == 0,
            3 => (r + c) % 3 == 0,
            4 => ((r / 2) + (c / 3)) % 2 == 0,
            5 => ((r * c) % 2) + ((r * c) % 3) == 0,
            6 => (((r * c) % 2) + ((r * c) % 3)) % 2 == 0,
            7 => (((r * c) % 3) + ((r + c) % 2)) % 2 == 0,
            _ => throw new ArgumentOutOfRangeException(nameof(pattern)),
        };

        /// <summary>
        /// Fills two-column strips from the right edge, starting upward and reversing at each edge,
        /// right cell before left in each row. Set cells consume no bit; after the data runs out
        /// the remaining cells start light before masking.
        /// </summary>
        private void MapData(byte[] data, int maskPattern)
        {
            var inc = -1;
            var row = _count - 1;
            var bitIndex = 7;
            var byteIndex = 0;
            for (var col = _count - 1; col > 0; col -= 2)
            {
                // Column 6 holds the vertical timing line, so strips shift left from there: with
                // 21 columns they run 20/19 down to 8/7, then 5/4, 3/2 and 1/0.
                if (col == 6) col--;
                while (true)
                {
                    for (var c = 0; c < 2; c++)
                    {
                        if (_modules[row][col - c] != null) continue;
                        var dark = byteIndex < data.Length && ((data[byteIndex] >> bitIndex) & 1) == 1;
                        if (Mask(maskPattern, row, col - c)) dark = !dark;
                        _modules[row][col - c] = dark;
                        bitIndex--;
                        if (bitIndex == -1) { byteIndex++; bitIndex = 7; }
                    }
                    row += inc;
                    // Stepping off an edge undoes the move, reverses direction and ends the strip,
                    // so the next strip starts in the same row.
                    if (row is < 0 || _count <= row) { row -= inc; inc = -inc; break; }
                }
            }
        }

        // Penalizační bodování maskování
        private double LostPoint()
        {
            double lostPoint = 0;

            // LEVEL1: více než pět stejných sousedů v okolí 3x3
            for (var row = 0; row < _count; row++)
                for (var col = 0; col < _count; col++)
                {
                    var sameCount = 0;
                    var dark = IsDark(row, col);
                    for (var r = -1; r <= 1; r++)
                    {
                        if (row + r is < 0 || _count <= row + r) continue;
                        for (var c = -1; c <= 1; c++)
                        {
                            if (col + c is < 0 || _count <= col + c) continue;
                            if (r == 0 && c == 0) continue;
                            if (dark == IsDark(row + r, col + c)) sameCount++;
                        }
                    }
                    // A cell with six or more same-coloured neighbours adds 3 plus the excess over
                    // five; eight same neighbours add 6. Edge cells have fewer neighbours to
                    // count.
                    if (sameCount > 5) lostPoint += (3 + sameCount - 5);
                }

            // LEVEL2: bloky 2x2
            for (var row = 0; row < _count - 1; row++)
                for (var col = 0; col < _count - 1; col++)
                {
                    var count = 0;
                    if (IsDark(row, col)) count++;
                    if (IsDark(row + 1, col)) count++;
                    if (IsDark(row, col + 1)) count++;
                    if (IsDark(row + 1, col + 1)) count++;
                    // Windows overlap, so a uniform 3×3 area adds four times 3.
                    if (count == 0 || count == 4) lostPoint += 3;
                }

            // LEVEL3: vzor 1:1:3:1:1
            for (var row = 0; row < _count; row++)
                for (var col = 0; col < _count - 6; col++)
                {
                    // The finder-like run dark, light, three dark, light, dark costs 40 each time
                    // it appears in a row; the next loop does the same for columns.
                    if (IsDark(row, col)
                        && !IsDark(row, col + 1) && IsDark(row, col + 2) && IsDark(row, col + 3)
                        && IsDark(row, col + 4) && !IsDark(row, col + 5) && IsDark(row, col + 6))
                        lostPoint += 40;
                }
            for (var col = 0; col < _count; col++)
                for (var row = 0; row < _count - 6; row++)
                {
                    if (IsDark(row, col)
                        && !IsDark(row + 1, col) && IsDark(row + 2, col) && IsDark(row + 3, col)
                        && IsDark(row + 4, col) && !IsDark(row + 5, col) && IsDark(row + 6, col))
                        lostPoint += 40;
                }

            // LEVEL4: poměr tmavých modulů
            var darkCount = 0;
            for (var col = 0; col < _count; col++)
                for (var row = 0; row < _count; row++)
                    if (IsDark(row, col)) darkCount++;
            // Distance of the dark share from 50 percent in steps of 5 points, times 10; 45
            // percent dark adds 10. The value is not rounded, so any deviation adds something.
            var ratio = Math.Abs(100.0 * darkCount / _count / _count - 50) / 5;
            lostPoint += ratio * 10;

            return lostPoint;
        }
    }

    // ------------------------------------------------------------------
    // BCH kódy formátu a verze
    // ------------------------------------------------------------------
    private const int G15 = (1 << 10) | (1 << 8) | (1 << 5) | (1 << 4) | (1 << 2) | (1 << 1) | (1 << 0);
    private const int G18 = (1 << 12) | (1 << 11) | (1 << 10) | (1 << 9) | (1 << 8) | (1 << 5) | (1 << 2) | (1 << 0);
    private const int G15Mask = (1 << 14) | (1 << 12) | (1 << 10) | (1 << 4) | (1 << 1);

    /// <summary>
    /// Bit length of data: 0 for zero, 11 for G15.
    /// </summary>
    private static int BchDigit(int data)
    {
        var digit = 0;
        while (data != 0) { digit++; data >>>= 1; }
        return digit;
    }

    /// <summary>
    /// Appends the remainder of data·x^10 by G15, found by XORing G15 under the top bit until fewer
    /// than 11 bits remain, then XORs G15Mask. Example: mask 0 at M gives data 0, no division step,
    /// so the result is G15Mask itself.
    /// </summary>
    private static int BchTypeInfo(int data)
    {
        var d = data << 10;
        while (BchDigit(d) - BchDigit(G15) >= 0)
            d ^= G15 << (BchDigit(d) - BchDigit(G15));
        return ((data << 10) | d) ^ G15Mask;
    }

    /// <summary>
    /// The same division for the six-bit version by G18, bit length 13, giving 18 bits with no
    /// final mask.
    /// </summary>
    private static int BchTypeNumber(int data)
    {
        var d = data << 12;
        while (BchDigit(d) - BchDigit(G18) >= 0)
            d ^= G18 << (BchDigit(d) - BchDigit(G18));
        return (data << 12) | d;
    }

    // Střed pozičních vzorů pro verze 1–10
    private static readonly int[][] PatternPositions =
    {
        Array.Empty<int>(), new[] { 6, 18 }, new[] { 6, 22 }, new[] { 6, 26 }, new[] { 6, 30 },
        new[] { 6, 34 }, new[] { 6, 22, 38 }, new[] { 6, 24, 42 }, new[] { 6, 26, 46 },
        new[] { 6, 28, 50 },
    };
}
