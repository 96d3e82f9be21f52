/*
 * Supplies Random's API from a cryptographic generator. NextBytes fills the caller's buffer
 * directly, and NextDouble turns four random bytes into a fraction in [0, 1). All three integer
 * Next overloads scale that fraction into a range through Next(int, int).
 */
using System;
using System.Security.Cryptography;

namespace SaaS.WebUI.IPaaSJWTManager
{
    public class CryptoRandom : Random
    {
        //cryptographically secure random generator
        private static RandomNumberGenerator _r;
        /// <summary>
        /// Reused by every NextDouble call on this instance to hold the four bytes read as a uint.
        /// </summary>
        private readonly byte[] _uint32Buffer = new byte[4];

        //initialize the RNGCryptoServiceProvider
        public CryptoRandom()
        {
            // _r is static, so this assignment replaces the generator that every instance shares.
            _r = RandomNumberGenerator.Create();
        }
        
        public override void NextBytes(byte[] buffer)
        {
            if (buffer == null) throw new ArgumentNullException("buffer");

            _r.GetBytes(buffer);
        }

        public override double NextDouble()
        {
            _r.GetBytes(_uint32Buffer);
            uint rand = BitConverter.ToUInt32(_uint32Buffer, 0);

            // Dividing by 2^32 rather than uint.MaxValue keeps the result below 1, since the
            // largest uint gives 4294967295/4294967296.
            return rand / (1.0 + uint.MaxValue);
        }

        public override int Next(int minValue, int maxValue)
        {
            if (minValue > maxValue)
            {
                throw new ArgumentOutOfRangeException("minValue");
            }
            // Equal bounds return that bound, so Next(0) gives 0.
            if (minValue == maxValue)
            {
                return minValue;
            }
            // The difference is computed in long because maxValue - minValue can exceed int range,
            // as with int.MaxValue - int.MinValue. Because the fraction is below 1, the result
            // stays in [minValue, maxValue); for example, min -5, max 5 and fraction 0.73 give
            // floor(7.3) - 5 = 2.
            long diff = (long)maxValue - minValue;

            return (int)((long)(Math.Floor(NextDouble() * diff)) + minValue);
        }

        public override int Next()
        {
            return Next(0, int.MaxValue);
        }

        public override int Next(int maxValue)
        {
            if (maxValue < 0)
            {
                throw new ArgumentOutOfRangeException("maxValue");
            }

            return Next(0, maxValue);
        }
    }
}
