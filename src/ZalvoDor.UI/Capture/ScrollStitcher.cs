/*
 * Builds one tall or wide bitmap from successive BGRA frames of a scrolling view. Add compares
 * each new frame with the previous one. It first finds which axis moved and which bands at each
 * end stayed fixed, then measures how many lines the content shifted and appends only the newly
 * revealed lines. Rows or columns are compared through per-line hashes. Result joins the first
 * frame's leading band, the collected content lines and the last accepted frame's trailing band.
 */
using static System.Buffer;
using System.Windows.Media.Imaging;

namespace ZalvoDor.Capture;

internal sealed class ScrollStitcher
{
    /// <summary>
    /// Least share of overlapping lines whose hashes must agree for FindShift to accept a shift;
    /// below it the frame counts as unmatched.
    /// </summary>
    private const double MatchShare = 0.85;

    private readonly int _width;
    private readonly int _height;
    private readonly long _maxPixels;
    private readonly List<byte[]> _content = [];

    private byte[]? _previous;
    private byte[]? _first;
    /// <summary>
    /// Null until the first shift is found; from then on the axis stays fixed, and _lead and _trail
    /// keep the band sizes measured at that moment.
    /// </summary>
    private bool? _vertical;
    private int _lead;
    private int _trail;
    private byte[]? _last;
    private int _lastShift;

    public ScrollStitcher(int width, int height, long maxPixels)
    {
        _width = width;
        _height = height;
        _maxPixels = maxPixels;
    }

    public int Added { get; private set; }
    public bool Full { get; private set; }
    public bool LostTrack { get; private set; }
    public bool Moved => _vertical != null;

    public void Add(byte[] frame)
    {
        if (Full)
            return;

        // The copy leaves the caller's buffer untouched, and forcing every alpha byte to 255 keeps
        // alpha out of the hashes and makes the result opaque.
        var current = (byte[])frame.Clone();
        for (var i = 3; i < current.Length; i += 4)
            current[i] = 255;

        if (_previous == null)
        {
            _previous = _first = _last = current;
            return;
        }

        if (current.AsSpan().SequenceEqual(_previous))
            return;

        if (_vertical == null)
        {
            // Vertical is tried first, so a frame that matches on both axes is treated as vertical
            // scrolling.
            foreach (var vertical in new[] { true, false })
            {
                var (lead, trail) = StickyBands(_previous, current, vertical);
                var extent = vertical ? _height : _width;
                // When all but at most two lines are fixed bands, too little moved to measure on
                // this axis.
                if (lead + trail >= extent - 2)
                    continue;

                var shift = FindShift(_previous, current, vertical, lead, trail);
                if (shift <= 0)
                    continue;

                _vertical = vertical;
                _lead = lead;
                _trail = trail;

                for (var y = _lead; y < extent - _trail; y++)
                    _content.Add(Line(_first, vertical, y));

                Append(current, shift);
                return;
            }

            // No axis matched, so _previous stays the first frame and the next frame is compared
            // against it again.
            return;
        }

        // A result of 0 means no movement and changes nothing; only a negative result marks the
        // track as lost, and a later positive match clears it.
        var found = FindShift(_previous, current, _vertical.Value, _lead, _trail);
        if (found > 0)
        {
            Append(current, found);
            LostTrack = false;
        }
        else if (found < 0)
        {
            LostTrack = true;
        }
    }

    private void Append(byte[] frame, int shift)
    {
        _lastShift = shift;
        var vertical = _vertical!.Value;
        var extent = vertical ? _height : _width;
        var cross = vertical ? _width : _height;
        // Content moved up by shift lines, so the revealed lines are the last shift lines before
        // the trailing band, from start - shift to start - 1.
        var start = extent - _trail;

        for (var y = start - shift; y < start; y++)
        {
            // Counts the finished image including the line about to be added, with a long cast
            // against overflow; once over _maxPixels the rest of this frame is dropped and Add
            // ignores later frames.
            if ((long)(_lead + _content.Count + 1 + _trail) * cross > _maxPixels)
            {
                Full = true;
                break;
            }

            _content.Add(Line(frame, vertical, y));
            Added++;
        }

        _previous = frame;
        _last = frame;
    }

    public BitmapSource Result()
    {
        if (_first == null)
            throw new InvalidOperationException("No frame was captured.");

        if (_vertical == null)
            return Bitmap(_first, _width, _height);

        var vertical = _vertical.Value;
        var extent = vertical ? _height : _width;
        var lines = new List<byte[]>(_lead + _content.Count + _trail);

        for (var i = 0; i < _lead; i++)
            lines.Add(Line(_first, vertical, i));
        lines.AddRange(_content);
        // The trailing band comes from the last accepted frame, not the first.
        for (var y = extent - _trail; y < extent; y++)
            lines.Add(Line(_last!, vertical, y));

        var cross = vertical ? _width : _height;
        var count = lines.Count;
        var outWidth = vertical ? _width : count;
        var outHeight = vertical ? count : _height;
        var output = new byte[(long)outWidth * outHeight * 4];

        for (var i = 0; i < count; i++)
        {
            var line = lines[i];
            if (vertical)
            {
                BlockCopy(line, 0, output, i * outWidth * 4, cross * 4);
            }
            else
            {
                for (var x = 0; x < cross; x++)
                    BlockCopy(line, x * 4, output, (x * outWidth + i) * 4, 4);
            }
        }

        return Bitmap(output, outWidth, outHeight);
    }

    private static BitmapSource Bitmap(byte[] px, int w, int h)
    {
        var b = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
            null, px, w * 4);
        b.Freeze();
        return b;
    }

    private byte[] Line(byte[] frame, bool vertical, int index)
    {
        if (vertical)
        {
            var row = new byte[_width * 4];
            BlockCopy(frame, index * _width * 4, row, 0, row.Length);
            return row;
        }

        var column = new byte[_height * 4];
        for (var y = 0; y < _height; y++)
            BlockCopy(frame, (y * _width + index) * 4, column, y * 4, 4);
        return column;
    }

    /// <summary>
    /// Each line hashes byte by byte, XOR then multiply by a fixed constant, so equal lines always
    /// give equal hashes.
    /// </summary>
    private ulong[] Hashes(byte[] frame, bool vertical)
    {
        var count = vertical ? _height : _width;
        var hashes = new ulong[count];

        for (var i = 0; i < count; i++)
        {
            ulong hash = 1469598103934665603UL;
            if (vertical)
            {
                var start = i * _width * 4;
                for (var j = start; j < start + _width * 4; j++)
                {
                    hash ^= frame[j];
                    hash *= 1099511628211UL;
                }
            }
            else
            {
                for (var y = 0; y < _height; y++)
                {
                    var p = (y * _width + i) * 4;
                    for (var j = p; j < p + 4; j++)
                    {
                        hash ^= frame[j];
                        hash *= 1099511628211UL;
                    }
                }
            }

            hashes[i] = hash;
        }

        return hashes;
    }

    private (int lead, int trail) StickyBands(byte[] a, byte[] b, bool vertical)
    {
        var ha = Hashes(a, vertical);
        var hb = Hashes(b, vertical);
        var count = ha.Length;

        var lead = 0;
        while (lead < count && ha[lead] == hb[lead])
            lead++;

        var trail = 0;
        while (trail < count - lead && ha[count - 1 - trail] == hb[count - 1 - trail])
            trail++;

        return (lead, trail);
    }

    /// <summary>
    /// Scores each shift from 0 to span - minLength by the share of overlapping lines where current
    /// line i equals previous line i + shift. Example: span 100 gives minLength 8 and shifts 0 to
    /// 92; at shift 20 the overlap is 80 lines, and 72 matches score 0.9, which passes 0.85. Spans
    /// below 8 never enter the loop and end at -1.
    /// </summary>
    private int FindShift(byte[] previous, byte[] current, bool vertical, int lead, int trail)
    {
        var ha = Hashes(previous, vertical);
        var hb = Hashes(current, vertical);
        var count = ha.Length;
        var start = lead;
        var span = count - trail - start;
        if (span < 4)
            return -1;

        var best = 0;
        var bestScore = 0.0;
        var exact = new List<int>();
        var minLength = Math.Max(8, span / 30);

        for (var shift = 0; shift <= span - minLength; shift++)
        {
            var length = span - shift;
            var matches = 0;
            for (var i = 0; i < length; i++)
            {
                if (hb[start + i] == ha[start + shift + i])
                    matches++;
            }
            var score = (double)matches / length;
            if (score > bestScore + 1e-9)
            {
                bestScore = score;
                best = shift;
            }
            if (score == 1.0)
                exact.Add(shift);
        }

        if (bestScore < MatchShare)
            return -1;

        // Repeating content such as equal list rows gives several exact shifts; the one nearest
        // the last shift wins, so exact 40 and 80 with _lastShift 38 gives 40.
        if (exact.Count > 1 && exact[0] > 0)
        {
            return _lastShift > 0
                ? exact.OrderBy(shift => Math.Abs(shift - _lastShift)).First()
                : exact[0];
        }

        return best;
    }
}
