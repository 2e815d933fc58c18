using System.Security;
using System.Security.Cryptography;

namespace SmartCashBackCommon;

public class GenCode
{
    // Mã mặc định
    private static byte[] key = new byte[]
    {
        0x01, 0x02, 0x03, 0x04, 0x05, 0x06,
        0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c,
        0x0d, 0x0e, 0x0f, 0x10, 0x11, 0x12,
        0x13, 0x14, 0x15, 0x16, 0x17, 0x18,
    };

    /// <summary>
    /// Replaces the default key: refund codes are made and read with this 24-byte key from now on.
    /// </summary>
    public static void UseKey(byte[] newKey) => key = newKey;

    public struct Code
    {
        public uint terminalInternalID;
        public DateTime dateTime;
        /// <summary>
        /// maxrandom: 16383 = 14 bit
        /// </summary>
        public uint random;

        public void Clear()
        {
            terminalInternalID = 0;
            dateTime = new ();
            random = 0;
        }

        public void GenerateRandom()
        {
            byte[] randomBytes = new byte[sizeof(ushort)];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
                // maxrandom: 16383 = 14 bit
                random = ((uint)randomBytes[0] | ((uint)randomBytes[1]) << 8) & 16383;
            }
        }

        public override string ToString()
        {
            return $"(dateTime={dateTime:u}, rnd={random:d}, termId={terminalInternalID:d})";
        }
    }

    /// <summary>
    /// Tạo mã phiếu thu đổi
    /// </summary>
    /// <param name="terminalInternalId">ID terminal</param>
    /// <param name="dateTime">Thời gian</param>
    /// <returns></returns>
    public static string GenerateRetCode(int terminalInternalId, DateTime dateTime)
    {
        Code inCode = new Code();
        inCode.GenerateRandom();
        // A negative ID wraps here and is then cut to 17 bits when packed.
        inCode.terminalInternalID = (uint)terminalInternalId;
        inCode.dateTime = dateTime;

        // if duplicated, random again while the date time is the same
        while (l_lastCodeDateTime.Second == dateTime.Second &&
            l_lastCodeDateTime.Minute == dateTime.Minute &&
            l_lastCodeDateTime.Hour == dateTime.Hour &&
            l_lastCodeDateTime.Day == dateTime.Day &&
            l_lastCodeDateTime.Month == dateTime.Month &&
            l_lastCodeDateTime.Year == dateTime.Year &&
            l_lastCodeList.Exists(x => x == inCode.random)
            )
        {
            inCode.GenerateRandom();
        }
        // if new second, clear the old values
        if (l_lastCodeDateTime.Second != dateTime.Second ||
            l_lastCodeDateTime.Minute != dateTime.Minute ||
            l_lastCodeDateTime.Hour != dateTime.Hour ||
            l_lastCodeDateTime.Day != dateTime.Day ||
            l_lastCodeDateTime.Month != dateTime.Month ||
            l_lastCodeDateTime.Year != dateTime.Year)
        {
            l_lastCodeList.Clear();
        }
        // add new code
        l_lastCodeList.Add(inCode.random);
        l_lastCodeDateTime = dateTime;

        // convert code to string
        return Internal_GenerateRetCode(inCode, key);
    }

    private static string Internal_GenerateRetCode(Code inCode, byte[] key)
    {
        // Layout from the low bit: random 14, second 6, minute 6, hour 5, day 5, month 4, year%100
        // 7, terminal 17, which fills exactly 64 bits. TryParseRetCode unpacks in the same order.
        // Terminal IDs above 131071 lose their high bits. For example, random 5 and second 1 give
        // 5 | 1<<14 = 16389.
        ulong forHash = 
            inCode.random & 16383uL | // 14
            ((uint)inCode.dateTime.Second & 63uL) << 14 | // 6
            ((uint)inCode.dateTime.Minute & 63uL) << 20 | // 6
            ((uint)inCode.dateTime.Hour & 31uL) << 26 | // 5
            ((uint)inCode.dateTime.Day & 31uL) << 31 | // 5
            ((uint)inCode.dateTime.Month & 15uL) << 36 | // 4
            ((ulong)(inCode.dateTime.Year % 100)) << 40 | // 7
            (inCode.terminalInternalID & 131071uL) << 47; // 17
        // 64 bit total

        // convert to bytes
        byte[] bytes = BitConverter.GetBytes(forHash);

        using (TripleDES tripleDES = TripleDES.Create())
        {
            tripleDES.KeySize = 192;
            tripleDES.Key = key;
            tripleDES.Mode = CipherMode.ECB;
            tripleDES.Padding = PaddingMode.None;

            using (ICryptoTransform ict = tripleDES.CreateEncryptor())
            {
                // 64 bit data input -> 64 bit encrypted output, but still in bytes
                byte[] outBytes = ict.TransformFinalBlock(bytes, 0, 8);
                // convert to int64
                ulong output = BitConverter.ToUInt64(outBytes, 0);
                // convert to string with 20 digits in groups of 4
                return $"{output:0000 0000 0000 0000 0000}";
            }
        }
    }

    static List<uint> l_lastCodeList = new List<uint>();
    static DateTime l_lastCodeDateTime = new DateTime();

    /// <summary>
    /// Tách mã phiếu thu đổi
    /// </summary>
    /// <param name="code">Mã đầu vào</param>
    /// <param name="result">Item1=terminalInternalID, Item2=DateTime. Nếu fail thì Item1 = 0, Item2=DateTime.MinValue</param>
    /// <returns></returns>
    public static bool TryParseRetCode(
        string code,
        out (int terminalInternalID, DateTime dateTime) result)
    {
        try
        {
            // Null input, non-digits or values above ulong's range throw here and end in the
            // catch, returning false.
            code = code.Trim().Replace(" ", "");

            ulong intCode = System.UInt64.Parse(code);

            using (TripleDES tripleDES = TripleDES.Create())
            {
                tripleDES.KeySize = 192;
                tripleDES.Key = key;
                tripleDES.Mode = CipherMode.ECB;
                tripleDES.Padding = PaddingMode.None;

                // convert to bytes
                byte[] bytes = BitConverter.GetBytes(intCode);

                using (ICryptoTransform ict = tripleDES.CreateDecryptor())
                {
                    // 64 bit encrypted input -> 64 bit decrypted output, but still in bytes
                    byte[] outBytes = ict.TransformFinalBlock(bytes, 0, 8);
                    // convert to int64
                    ulong input = BitConverter.ToUInt64(outBytes, 0);

                    // The random bits are dropped; only terminal and time are recovered.
                    input = input >> 14; // Bỏ bit random 14 bit
                    int second = (byte)(input & 63ul); // 6 bits giây
                    input = input >> 6; // Bỏ second 6 bit
                    int minute = (byte)(input & 63ul); // 6 bits phút
                    input = input >> 6; // Bỏ minute 6 bit
                    int hour = (int)(input & 31ul); // 5 bits giờ
                    input = input >> 5; // Bỏ hour 5 bit
                    int day = (int)(input & 31ul); // 5 bits ngày
                    input = input >> 5; // Bỏ day 5 bit
                    int month = (int)(input & 15ul); // 4 bits tháng
                    input = input >> 4; // Bỏ month 4 bit
                    int year = (int)(input & 127uL) + 2000; // 7 bits (từ 2000 đến 2127)
                    input = input >> 7; // Bỏ year 7 bit
                    int terminalInternalID = (int)input & 131071; // 17 bits terminal

                    // Month 0, day 0 or other impossible fields make the constructor throw, which
                    // returns false.
                    result = (terminalInternalID, new DateTime(year, month, day, hour, minute, second));
                    // The year can decode up to 2127, but only times after 2000-01-01 and up to
                    // 2100-01-01 count as valid. The result is still filled in when this check
                    // fails.
                    return result.Item2 > new DateTime(2000, 1, 1) &&
                        result.Item2 <= new DateTime(2100, 1, 1);
                }
            }
        }
        catch (Exception)
        {
            result = (0, DateTime.MinValue);
            return false;
        }

    }
}
