namespace TaxAutoDown
{
    /// <summary>
    /// 소스에 숨겨 둔 키 바이트 복원 — 각 바이트에 씌운 XOR 마스크를 벗긴다.
    /// </summary>
    internal static class SecretHelper
    {
        private const byte Mask = 0x5A;

        public static byte[] RevealBytes(byte[] hidden)
        {
            var bytes = new byte[hidden.Length];
            for (int i = 0; i < hidden.Length; i++)
                bytes[i] = (byte)(hidden[i] ^ Mask ^ i);
            return bytes;
        }
    }
}
