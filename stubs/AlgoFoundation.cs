// Stand-in for the host framework's foundation types (AlgoFoundation), which cannot be had here:
// the error codes, manufacturer list, versioning and the small holders the drivers report with.
namespace AlgoFoundation
{
    public enum ErrorCodes
    {
        BlankVerifyFail,
        CONFIGURE_ERROR,
        ErrorConstructingOperationList,
        ErrorExecutingBlankCheck,
        FAILTOUNLOCKFLASH,
        FUNCTION_EXECUTION_ERROR,
        INCOMPATIBLE_HARDWARE,
        InvalidArgument,
        InvalidOperation,
        SWD_error,
        SWDECUVERIFYFAIL,
        SWDREADFAIL,
        SWDWRITEFAIL,
        UartTimeout,
        VERIFY_FAILED,
        WrongDevice
    }

    public enum ManufacturerList
    {
        Stm
    }

    public class AlgoVersioning
    {
        public AlgoVersioning(string design)
        {
        }
    }

    public class KeyedEntry<TKey, TValue>
    {
        public KeyedEntry(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }

        public TKey Key { get; }
        public TValue Value { get; }
    }

    public class ValueHolder<T>
    {
        public ValueHolder(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
