/*
 * Splits text into character n-grams of several lengths at once, keeping one buffer per length
 * that is seeded with an underscore to pad word edges. Each letter is pushed into every buffer,
 * and each buffer that reports full emits its contents as a token. The first whitespace after a
 * word pushes an underscore instead. Other characters such as digits and punctuation are skipped
 * without ending the word, and at the end every buffer is flushed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZALVAVIA.eValidator.Categorization.Interfaces;
using ZALVAVIA.eValidator.Categorization.Utils;

namespace ZALVAVIA.eValidator.Categorization.Tokenizers
{
    public class NGramUnderscoreFillTokenizer : ITokenizer
    {
        private readonly IList<int> _nGramLengths;

        public NGramUnderscoreFillTokenizer(IEnumerable<int> nGramLengths)
        {
            // Lengths are sorted ascending, so at each step shorter n-grams are yielded before
            // longer ones.
            _nGramLengths = nGramLengths.OrderBy(i => i).ToList();
        }

        /// <summary>
        /// As an iterator, nothing runs until enumeration, and each enumeration starts with fresh
        /// buffers.
        /// </summary>
        public IEnumerable<string> Tokenize(string text)
        {
            List<CircularBuffer<char>> buffers = new List<CircularBuffer<char>>(_nGramLengths.Count);
            // The buffers are not reset between words, so an n-gram can span the underscore that
            // separates two words.
            buffers.AddRange(_nGramLengths.Select(nGramLength => new CircularBuffer<char>(nGramLength) { '_' }));

            bool inWord = false;
            for (int i = 0; i < text.Length; i++)
            {
                char character = text[i];
                if (char.IsLetter(character))
                {
                    inWord = true;
                    foreach (string token in GetNewTokens(buffers, character))
                        yield return token;
                } else if (inWord && char.IsWhiteSpace(character))
                {
                    // Only the first whitespace after letters adds a separator, so a run of spaces
                    // gives a single '_' and leading whitespace gives none.
                    inWord = false;
                    foreach (string token in GetNewTokens(buffers, '_'))
                        yield return token;
                }
            }

            // Finally move through buffers until the marker ('_') has reached the start
            foreach (CircularBuffer<char> buffer in buffers)
            {
                buffer.Add('_');
                while (buffer.Get(0) != '_')
                {
                    // Flushed tokens come from buffer.ToString(), while GetNewTokens builds them
                    // by enumerating the buffer's characters.
                    yield return buffer.ToString();
                    buffer.Add('_');
                }
            }
        }

        private IEnumerable<string> GetNewTokens(List<CircularBuffer<char>> buffers, char character)
        {
            foreach (CircularBuffer<char> buffer in buffers)
            {
                buffer.Add(character);
                if (buffer.IsFull())
                {
                    StringBuilder tokenBuilder = new StringBuilder();
                    foreach (char c in buffer) 
                        tokenBuilder.Append(c);
                    yield return tokenBuilder.ToString();
                }
            }
        }
    }
}
