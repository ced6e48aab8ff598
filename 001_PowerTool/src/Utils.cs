/// <summary>
/// Small static helpers: splitting integers into high and low 16-bit words or 8-bit bytes by
/// masking and shifting, swapping two variables, the forward distance of a wrapping 64-bit counter,
/// filling an array with one value, and comparing byte arrays element by element, with a variant
/// that ignores three fixed positions.
/// </summary>
public static class Utils
{
    /// <summary>
    /// The high half is masked, then shifted down 16 bits; e.g. 0x12345678 gives 0x1234, and LoWord
    /// gives 0x5678.
    /// </summary>
    public static ushort HiWord(int dword) { return (ushort)((dword & 0xFFFF0000) >> 16); }
    public static ushort LoWord(int dword) { return (ushort)(dword & 0xFFFF); }
    public static ushort HiWord(uint dword) { return (ushort)((dword & 0xFFFF0000) >> 16); }
    public static ushort LoWord(uint dword) { return (ushort)(dword & 0xFFFF); }
    /// <summary>
    /// E.g. 0x1234 gives HiByte 0x12 and LoByte 0x34.
    /// </summary>
    public static byte HiByte(short word) { return (byte)((word & 0xFF00) >> 8); }
    public static byte LoByte(short word) { return (byte)(word & 0xFF); }
    public static byte HiByte(ushort word) { return (byte)((word & 0xFF00) >> 8); }
    public static byte LoByte(ushort word) { return (byte)(word & 0xFF); }

    public static void Swap<T>(ref T a, ref T b)
    {
        T t = a;
        a = b;
        b = t;
    }

    /// <summary>
    /// How far a counter has moved from an earlier reading, counted modulo 2^64, so a counter
    /// that wrapped past its maximum since then still gives the forward distance; e.g.
    /// WrapDiff(5, ulong.MaxValue) is 6.
    /// </summary>
    public static ulong WrapDiff(ulong current, ulong previous)
    {
        return unchecked(current - previous);
    }

    public static void Fill<T>(T[] array, T value)
    {
        for (int i = 0; i < array.Length; i++)
        {
            array[i] = value;
        }
    }

    public static bool Compare<T>(byte[] array1, byte[] array2)
    {
        // Two null arrays also compare false, as do arrays of different lengths.
        if (array1 == null || array2 == null)
        {
            return false;
        }

        if (array1.Length != array2.Length)
        {
            return false;
        }

        for (int i = 0; i < array1.Length; i++)
        {
            if (array1[i] != array2[i])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// 配置字节的校验方法，config 头中表示是否开监测的字节（第 4、7、11 字节）不参与比较
    /// </summary>
    public static bool CompareConfigBytes<T>(byte[] array1, byte[] array2)
    {
        if (array1 == null || array2 == null)
        { 
            return false; 
        }
        if (array1.Length != array2.Length)
        {
            return false;
        }

        for (int i = 0; i < array1.Length; i++)
        {
            if (array1[i] != array2[i])
            {
                // Indices are zero-based; e.g. arrays that differ only at index 7 count as equal.
                if (i != 4 && i != 7 && i != 11)//考虑监测条目的情况
                {
                    return false;
                }
            }
        }
        return true;
    }
}
