using log4net;
using QuaneVex.Powershell.Console.Commands;
using System;
using System.Collections.Generic;

namespace QuaneVex.Powershell.Console.Parser
{
    /// <summary>
    /// Picks the active input parser. Each parser is built on first use and kept, so state such as
    /// history or login tries lasts until ClearCachedParsers.
    /// </summary>
    public class ParserManager
    {
        private object parseLock = new object();
        private RemotePowershell app;
        private ParserType currentParser;
        readonly CommandManager CommandManager;


        Dictionary<ParserType, IParserModule> cachedParser = new Dictionary<ParserType, IParserModule>();

        

        /// <summary>
        ///  Creates a new instane of ParserManger
        /// </summary>
        /// <param name="app"></param>
        /// <param name="commandManager"></param>
        public ParserManager(RemotePowershell app, CommandManager commandManager)
        {
            this.app = app;
            this.CommandManager = commandManager;
            this.CurrentParserType = ParserType.DEFAULT;
            this.State = ParserState.UNKOWN;
        }

        

        /// <summary>
        /// Returns or sets the current parser type and enables & caches its parser module
        /// </summary>
        public ParserType CurrentParserType
        {
            // Any type not listed falls back to DEFAULT, and the value is rewritten so that the
            // current type always matches a cached key.
            set
            {
                if (!cachedParser.ContainsKey(value))
                {
                    switch (value)
                    {
                        case ParserType.LOGON:
                            cachedParser.Add(ParserType.LOGON, new LogonParser(app, app));
                            break;
                        case ParserType.ENTRAID_LOGON:
                            cachedParser.Add(ParserType.ENTRAID_LOGON, new EntraIdLogonParser(app, app));
                            break;
                        case ParserType.PROMPT:
                            cachedParser.Add(ParserType.PROMPT, new PromptParser(app, app));
                            break;
                        case ParserType.SECURE_PROMPT:
                            cachedParser.Add(ParserType.SECURE_PROMPT, new SecurePromptParser(app, app));
                            break;
                        case ParserType.PRE_CONNECT:
                            cachedParser.Add(ParserType.PRE_CONNECT, new PreConnectParser(app));
                            break;
                        default:
                            value = ParserType.DEFAULT;
                            // An unlisted type arriving after DEFAULT was cached must reuse it, not add it again.
                            if (!cachedParser.ContainsKey(ParserType.DEFAULT))
                            {
                                cachedParser.Add(ParserType.DEFAULT, new DefaultParser(app, app, CommandManager, app.Host.UI.RawUI));
                            }
                            break;
                    }
                }
                currentParser = value;
            }

            get
            {
                return currentParser;
            }
        }

        /// <summary>
        /// Returns the current parsers state
        /// </summary>
        internal ParserState State { get; set; }

        /// <summary>
        /// Returns the current parser module
        /// </summary>
        internal IParserModule CurrentParser
        {
            // Throws if the current type's parser was removed by ClearCachedParsers and the type
            // has not been set again since.
            get
            {
                return cachedParser[currentParser];
            }
        }

        /// <summary>
        /// Parses the given message using the current parser
        /// </summary>
        /// <param name="message"></param>
        internal void parse(String message)
        {
            cachedParser[currentParser].parse(message);
        }

        public void ClearCachedParsers()
        {
            this.cachedParser.Clear();
        }
    }
}
