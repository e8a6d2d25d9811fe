/*
 * Turns a score into a short dotted string tied to a MAC address, and back. A 5-byte block (16-bit
 * minute stamp, 16-bit score, check byte) has its 40 bits moved to positions chosen from the key
 * and then every bit inverted; decoding applies the inverse move and inverts again.
 * GetSwapPositions builds the move, GetSwapBackPositions inverts it, and Encode and Decode apply
 * them.
 */
using System;
using System.Collections;
using System.Text;

namespace YoshiLib
{
	
	public class Encryption
	{
		public Encryption() {
		}

        /// <summary>
        /// Bit i of data goes to position swapPosns[i]; the table is a permutation, so every output
        /// bit is set before the inversion.
        /// </summary>
        public static BitArray Encode(BitArray data, string key) {
            int[] swapPosns = GetSwapPositions(key, data.Length);

            BitArray edit = new BitArray(data.Length);//blank, to default to zeroes...
            for (int i = 0; i < swapPosns.Length; i++)
            {
                edit[swapPosns[i]] = data[i];
            }

            edit = edit.Not();
            return edit;

        }

        public static BitArray Decode(BitArray data, string key)
        {
            int[] swapBackPosns = GetSwapBackPositions(key, data.Length);

            BitArray decode = new BitArray(data.Length);//blank, to default to zeroes...
            for (int i = 0; i < swapBackPosns.Length; i++)
            {
                decode[swapBackPosns[i]] = data[i];
            }

            decode = decode.Not();
            return decode;
        }

        /// <summary>
        /// Inverts the table by search, so swapBack[swapPosns[j]] = j; this takes bits squared
        /// steps.
        /// </summary>
        public static int[] GetSwapBackPositions(string key, int bits)
        {
            int[] swapPosns = Encryption.GetSwapPositions(key, bits);
            int[] swapBack = new int[swapPosns.Length];
            for (int i = 0; i < swapBack.Length; i++)
            {
                for (int j = 0; j < swapPosns.Length; j++)
                {
                    if (swapPosns[j] == i)
                        swapBack[i] = j;
                }
            }
            return swapBack;
        }

        /// <summary>
        /// Each index i is placed at (i + keyChar * (bits / 8)) mod bits, stepping forward with
        /// wrap-around to the next free slot, with key characters used in turn. Example: bits = 16
        /// and a one-character key of code 65 give 130 mod 16 = 2, so index 0 lands at 2, index 1
        /// at 3, and so on. An empty key throws on key[0].
        /// </summary>
        public static int[] GetSwapPositions(string key, int bits)
        {
            int[] swapPosns = new int[bits];
            for (int i = 0; i < swapPosns.Length; i++)
            {
                swapPosns[i] = -1;
            }
            int keyPos = 0;
            for (int i = 0; i < swapPosns.Length; i++)
            {
                int place = i + (key[keyPos] * (bits / 8));
                if (++keyPos >= key.Length) keyPos = 0;
                place %= swapPosns.Length;

                while (swapPosns[place] != -1)
                {
                    if (++place >= swapPosns.Length) place = 0;
                }
                swapPosns[place] = i;
            }
            return swapPosns;
        }

		/// <summary>
		/// Expects at least five dot-separated values from 0 to 255, otherwise parsing or indexing
		/// throws. XOR-ing bytes 0 to 3 into byte 4 yields 0xff only when the check byte matches;
		/// otherwise "0,0" is returned, else "minutes,score".
		/// </summary>
		public static string GetDecodedString(string encoded, string mac)
		{
            string[] arr = encoded.Split('.');
            byte[] data = new byte[5];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = byte.Parse(arr[i]);
            }

			BitArray ba = new BitArray(data);

            BitArray decode = Encryption.Decode(ba, mac);

            byte[] theBytes = new byte[5];
            decode.CopyTo(theBytes, 0);
            for (int i = 3; i >= 0; i--)
            {
                theBytes[4] ^= theBytes[i];
            }
            if (theBytes[4] != 0xff)
                return "0,0";

            UInt16 tickval, scoreval;
			
			tickval = BitConverter.ToUInt16(theBytes, 0);			
			scoreval = BitConverter.ToUInt16(theBytes, 2);
			return (tickval + "," + scoreval);
		}


		public static string GetEncodedString(int score, string mac)
		{		
			//set up tick value to minutes, (within a week), instead of massive crazy number
			DateTime dt = DateTime.Now;
            dt = dt.ToUniversalTime();
			// Minutes counted from day 0 of the month in UTC, at most 31*1440 + 23*60 + 59 =
			// 46079, so the low two bytes hold it whole.
			int todayMinutes = dt.Day*24*60 + dt.Hour*60 + dt.Minute;
			UInt32 tickUInt32 = (UInt32)todayMinutes;


            byte[] theBytes = new byte[5];

			byte[] tickBytes = BitConverter.GetBytes(tickUInt32);
			theBytes[0] = tickBytes[0];
			theBytes[1] = tickBytes[1];
			
			// Only the low 16 bits of the score are kept: 70000 decodes as 4464.
			byte[] scoreBytes = BitConverter.GetBytes((UInt32)score);
			theBytes[2] = scoreBytes[0];
			theBytes[3] = scoreBytes[1];

            // Check byte: 0xff XOR the four data bytes, which the decoder undoes.
            theBytes[4] = 0xff;
            for (int i = 0; i < 4; i++)
                theBytes[4] ^= theBytes[i];

			BitArray ba = new BitArray(theBytes);

            BitArray encoded = Encryption.Encode(ba, mac);
            byte[] re=new byte[5];
            encoded.CopyTo(re,0);
            string final = String.Empty;
            // Each byte is written in decimal and the bytes are joined with dots.
            foreach (byte b in re)
                final += b + ".";
            final = final.Substring(0, final.Length - 1);
            return final;
		}
	}
}
