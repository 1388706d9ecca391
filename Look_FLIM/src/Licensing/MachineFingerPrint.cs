using System;
using System.Security.Cryptography;
using System.Text;

namespace Licensing
{
    public static class MachineFingerPrint
    {
        /// <summary>
        /// A hash of the machine name and the processor identity, as four groups of four hex
        /// digits, e.g. "1A2B-3C4D-5E6F-7A8B". It stays the same on one machine.
        /// </summary>
        public static string Value()
        {
            string sIdentity = Environment.MachineName + "|" + Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") + "|" + Environment.ProcessorCount;
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sIdentity));
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 8; i++)
            {
                if (i > 0 && i % 2 == 0)
                    sb.Append('-');
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
