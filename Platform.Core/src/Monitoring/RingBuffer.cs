namespace Platform.Core.Monitoring;

/// <summary>
/// Fixed-length history for the sparklines. Fixed length means memory is
/// configured once and never grows - right for a tool meant to run for weeks.
/// </summary>
public sealed class RingBuffer
{
    /// <summary>
    /// Slots beyond Count hold stale or zero values and are never read.
    /// </summary>
    private readonly double[] _data;
    private int _start;
    private int _count;

    /// <summary>
    /// A capacity of zero or less is not guarded; zero makes the modulo in Add divide by zero.
    /// </summary>
    public RingBuffer(int capacity)
    {
        Capacity = capacity;
        _data = new double[capacity];
    }

    public int Capacity { get; }
    public int Count => _count;

    public void Add(double v)
    {
        // When full, the oldest value at _start is overwritten and _start moves on. Example with
        // capacity 3 and values 1, 2, 3, 4: the data becomes 4, 2, 3 with _start at 1, and reading
        // gives 2, 3, 4.
        if (_count < Capacity) { _data[(_start + _count) % Capacity] = v; _count++; }
        else { _data[_start] = v; _start = (_start + 1) % Capacity; }
    }

    public double[] ToArray()
    {
        var result = new double[_count];
        // Copies the values from oldest to newest.
        for (var i = 0; i < _count; i++) result[i] = _data[(_start + i) % Capacity];
        return result;
    }

    /// <summary>
    /// Returns 0 when empty, and allocates a copy on every read.
    /// </summary>
    public double Max => _count == 0 ? 0 : ToArray().Max();
}
