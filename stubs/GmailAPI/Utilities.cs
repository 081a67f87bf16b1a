// Stand-in for the mail service library's helpers: reads one JavaScript array literal, as the
// service's pages hold them, into nested ArrayLists.
using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace GmailAPI
{
	public class Utilities
	{
		// Quoted strings come back with their escapes undone, bare tokens such as numbers as their
		// text, and nested arrays as nested ArrayLists.
		public static ArrayList ParseJSArray(string text)
		{
			int position = 0;
			return ParseArray(text, ref position);
		}

		private static ArrayList ParseArray(string text, ref int position)
		{
			ArrayList items = new ArrayList();
			position++;
			while(position < text.Length && text[position] != ']')
			{
				char c = text[position];
				if(c == '[')
					items.Add(ParseArray(text, ref position));
				else if(c == '"' || c == '\'')
					items.Add(ParseString(text, ref position));
				else if(c == ',' || Char.IsWhiteSpace(c))
					position++;
				else
				{
					int start = position;
					while(position < text.Length && text[position] != ',' && text[position] != ']')
						position++;
					items.Add(text.Substring(start, position - start).Trim());
				}
			}
			position++;
			return items;
		}

		private static string ParseString(string text, ref int position)
		{
			char quote = text[position++];
			StringBuilder value = new StringBuilder();
			while(position < text.Length && text[position] != quote)
			{
				char c = text[position++];
				if(c == '\\' && position < text.Length)
				{
					c = text[position++];
					switch(c)
					{
						case 'n': c = '\n'; break;
						case 'r': c = '\r'; break;
						case 't': c = '\t'; break;
						case 'u':
							c = (char)int.Parse(text.Substring(position, 4), NumberStyles.HexNumber);
							position += 4;
							break;
					}
				}
				value.Append(c);
			}
			position++;
			return value.ToString();
		}
	}
}
