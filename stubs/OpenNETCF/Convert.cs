// Stands in for OpenNETCF.Convert (OpenNETCF Smart Device Framework): only ToBinary, which the
// Information dialog's key filter calls on each typed character. Here it gives the ASCII bytes
// of the text, and throws for anything outside ASCII and for '=', the separator of a TextRecord
// entry.
using System;
using System.Text;

namespace OpenNETCF
{
	public sealed class Convert
	{
		private Convert()
		{
		}

		public static byte[] ToBinary(string value)
		{
			foreach(char c in value)
			{
				if(c > 127 || c == '=')
					throw new FormatException("'" + c + "' cannot be carried by the broadcast");
			}
			return Encoding.ASCII.GetBytes(value);
		}
	}
}
