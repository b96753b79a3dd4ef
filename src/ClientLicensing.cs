using System;
using System.ComponentModel;

namespace BriviNex.PicoOpc.UA
{
    partial class Client
    {
        #region Licensing

        private const uint LicensingUnit = 2011;
        /// <summary>
        /// Thirty minutes in milliseconds, which is 1,800,000.
        /// </summary>
        private const uint TrialRuntimeLimit = 30 * 60 * 1000;

        /// <summary>
        /// Object ordering parallel execution of code of class members on multiple threads.
        /// </summary>
        private static readonly object SerializeLicensing = new object();

        /// <summary>
        /// Get or set the license key
        /// </summary>
        public Guid LicenseKey { get; set; }

        /// <summary>
        /// XOR comes before the multiply. Under unchecked, the product wraps within 64 bits.
        /// </summary>
        private static ulong Fnv164Hash(byte[] byteOfDataArray)
        {
            unchecked
            {
                ulong hash = 14695981039346656037; // FNV offset basis.
                foreach (byte byteOfData in byteOfDataArray)
                {
                    hash ^= byteOfData;
                    hash *= 1099511628211; // FNV prime.
                }
                return hash;
            }
        }

        /// <summary>
        /// This works on the 32-bit tick counter. With start 1000, the interval is over once the
        /// tick reaches 1,801,000 or wraps below 1000. With start 4,294,000,000, the end wraps to
        /// 832,704, so the interval is over from 832,704 up to the start.
        /// </summary>
        private static bool IsIntervalOver(uint startTick, uint interval, uint tickCount)
        {
            uint endTick = startTick + interval;

            // Handle the case when the tick count wraps around (after one full 32-bit cycle).
            if (endTick < startTick)
            {
                return (tickCount >= endTick) && (tickCount < startTick);
            }
            else
            {
                return (tickCount < startTick) || (tickCount >= endTick);
            }
        }

        // Check the license. Throws an exception if the license is not valid.
        private void CheckLicense()
        {
            // The exception, start flag and start tick are static, so every Client in the process
            // shares the trial clock and its expiry.
            lock (SerializeLicensing)
            {
                if (_licenseException != null)
                {
                    throw _licenseException;
                }
                // The key is read at the first check only, so setting LicenseKey afterwards does
                // not change the result.
                if (_licenseVerified.Value)
                {
                    return;
                }

                // Start measuring the run time. This is done upon the initial license check
                // to make sure the trial period expires after the client object had been
                // properly instantiated and set up.
                if (!_licensingStarted)
                {
                    _licensingStartupTick = Environment.TickCount;
                    _licensingStarted = true;
                }

                // Check the license
                uint tickCount = unchecked((uint)Environment.TickCount);
                if (IsIntervalOver((uint)_licensingStartupTick, TrialRuntimeLimit, tickCount))
                {
                    // Once expiry is stored, every later check rethrows the same exception.
                    _licenseException = new LicenseException(GetType(), null,
                        "Run time exceeded.");
                    throw _licenseException;
                }
            }
        }

        private void InitializeLicensing()
        {
            _licenseVerified = new Lazy<bool>(VerifyLicense);
        }

        private bool VerifyLicense()
        {
            Guid licenseKey = this.LicenseKey;
            // An empty key never verifies, which leaves the trial limit in force.
            if (licenseKey.Equals(Guid.Empty))
                return false;

            byte[] licenseKeyByteArray = licenseKey.ToByteArray();

            // Even-indexed key bytes form one value and odd-indexed bytes another, and each must
            // pass its own test.
            ulong odds = BitConverter.ToUInt64(new byte[]
            {
                licenseKeyByteArray[0],
                licenseKeyByteArray[2],
                licenseKeyByteArray[4],
                licenseKeyByteArray[6],
                licenseKeyByteArray[8],
                licenseKeyByteArray[10],
                licenseKeyByteArray[12],
                licenseKeyByteArray[14],
            }, 0);
            ulong dataOfProduct = odds % 4294967197;
            uint verificationNumber = (uint)dataOfProduct;
            if (verificationNumber != LicensingUnit)
                return false;

            byte[] nodeByteArray = {
                licenseKeyByteArray[1],
                licenseKeyByteArray[3],
                licenseKeyByteArray[5],
                licenseKeyByteArray[7],
                licenseKeyByteArray[9],
                licenseKeyByteArray[11],
                licenseKeyByteArray[13],
                licenseKeyByteArray[15],
            };
            ulong hash = Fnv164Hash(nodeByteArray);
            if (hash >= 0x100000000)
                return false;

            return true;
        }

        private static LicenseException _licenseException;

        private static bool _licensingStarted;

        private static int _licensingStartupTick;

        private Lazy<bool> _licenseVerified;

        #endregion
    }
}
