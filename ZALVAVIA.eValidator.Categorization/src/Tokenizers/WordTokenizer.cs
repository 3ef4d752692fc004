/*
 * Splits text into words made of letters and configured binding characters, ending a word at
 * whitespace or at any configured breaking character. Words longer than the limit are dropped, and
 * binding characters are trimmed from both ends of each word before it is yielded. Characters that
 * neither join nor break a word are skipped, so with digits in neither array "ab1cd" yields
 * "abcd".
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZALVAVIA.eValidator.Categorization.Interfaces;

namespace ZALVAVIA.eValidator.Categorization.Tokenizers
{
    public class WordTokenizer : ITokenizer
    {
        private readonly char[] _bindingCharsToKeep;
        private readonly char[] _additionalBreakingChars;
        private readonly int _maxWordLength;

        public WordTokenizer(int maxWordLength, char[] bindingCharsToKeep, char[] additionalBreakingChars)
        {
            // A limit of zero or less means no length limit.
            _maxWordLength = maxWordLength > 0 ? maxWordLength : int.MaxValue;
            _bindingCharsToKeep = bindingCharsToKeep;
            _additionalBreakingChars = additionalBreakingChars;
        }

        public IEnumerable<string> Tokenize(string text)
        {
            bool inWord = false;
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char character = text[i];
                if (char.IsLetter(character) || _bindingCharsToKeep.Contains(character))
                {
                    inWord = true;
                    builder.Append(character);
                } else if (inWord && (char.IsWhiteSpace(character) || _additionalBreakingChars.Contains(character)))
                {
                    inWord = false;

                    // The limit is checked before trimming, so binding characters count toward it;
                    // with limit 3 and '-' binding, "-ab-" is dropped although "ab" fits.
                    if (builder.Length > _maxWordLength)
                    {
                        builder.Clear();
                        continue;
                    }

                    // Trimming can leave an empty string, e.g. a lone binding character, and that
                    // empty string is still yielded.
                    yield return builder.ToString().Trim(_bindingCharsToKeep);
                    builder.Clear();
                }
            }

            // Emits the last word when the text ends without whitespace or a breaking character.
            if (builder.Length > 0 && builder.Length <= _maxWordLength)
                yield return builder.ToString().Trim(_bindingCharsToKeep);
        }
    }
}
