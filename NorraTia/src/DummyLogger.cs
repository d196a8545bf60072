/*
 * Stands in for a real logger by accepting every logging call and discarding it: the WriteLine
 * variants do nothing, Mask reads 0, and GetText returns an empty string.
 */
using System;
namespace NorraTia
{
	public class DummyLogger : ILogger
	{
		static DummyLogger _instance;
		public const string NAME = "Dummy";
        
        /// <summary>
        /// Created lazily on first access, and the same instance is returned after that.
        /// </summary>
        public static DummyLogger Instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = new DummyLogger();
				}
				return _instance;
			}
		}

		public void WriteLine(string text)
		{
		}

        public void WriteLine(string line, long tags)
        {
        }

		public string Name
		{
			get
			{
				return NAME;
			}
		}

        public void WriteLineIf(Func<string> logstr, long tags)
        {
        }

        public long Mask
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        public string GetText()
        {
            return string.Empty;
        }
    }
}
