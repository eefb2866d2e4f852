namespace JalvaTor.SentrySkinCompat.Pure;

/// <summary>
/// Hands out a bounded number of receipt indices, from 0 up to Max - 1.
/// Once Max receipts are issued every further request is refused.
/// </summary>
public sealed class ReceiptBudget
{
    private int _issued;

    public ReceiptBudget(int maxReceipts)
    {
        // A negative cap clamps to 0, so every TryTake is refused.
        Max = maxReceipts < 0 ? 0 : maxReceipts;
    }

    public int Max { get; }

    public int Issued => _issued;

    public bool TryTake(out int index)
    {
        // With Max 3 this hands out 0, 1 and 2, then returns false with index -1.
        if (_issued >= Max)
        {
            index = -1;
            return false;
        }
        index = _issued;
        _issued++;
        return true;
    }
}
