/*
 * Routes incoming data commands to per-session data providers and answers each one through a
 * publish callback. The single Instance keeps two maps keyed by room id: one holds a map from
 * session id to provider, and the other holds one SecurityContext per room. receive validates
 * credentials unless the command skips them, then finds or replaces the session's provider, runs
 * it and publishes the command with its response or error payload. manageRoom disposes of a room's
 * providers and drops them when the room is left. Provider factories live in a static map keyed by
 * command type and filled through registerDataProvider.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using NLog;
using QuaneVex.RemoteManagement.Authentication;
using QuaneVex.RemoteManagement.Communication;
using QuaneVex.RemoteManagement.DataProvider;

namespace QuaneVex.RemoteManagement
{
    internal class CommandManager
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// This field must stay declared before Instance. Static fields initialize in text order,
        /// so this map already exists when the Instance constructor runs the registration hooks.
        /// Moving Instance above it would leave the map null at that point.
        /// </summary>
        private static ConcurrentDictionary<CommandType, Func<IDataProvider>> dataProviderFactories
      = new ConcurrentDictionary<CommandType, Func<IDataProvider>>();

        public static readonly CommandManager Instance = new CommandManager();

        private ConcurrentDictionary<string, ConcurrentDictionary<string, IDataProvider>> roomMap
            = new ConcurrentDictionary<string, ConcurrentDictionary<string, IDataProvider>>();
        private ConcurrentDictionary<string, SecurityContext> securityContexts
            = new ConcurrentDictionary<string, SecurityContext>();

        private CommandManager()
        {
            // Invokes a public method named registerOnCommandManager, if one exists, on every
            // loadable type assignable to IDataProvider. The call passes no target and no
            // arguments, so only a static parameterless method succeeds. Any failure is swallowed,
            // so one type cannot stop the others.
            foreach (Type type in TypeHelper.GetTypesWithInterface(Assembly.GetExecutingAssembly()))
            {
                try
                {
                    MethodInfo initializer = type.GetMethod("registerOnCommandManager");
                    if (initializer != null)
                    {
                        initializer.Invoke(null, new object[] { });
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public static void registerDataProvider(CommandType commandType, Func<IDataProvider> factory)
        {
            // TryAdd keeps the first factory registered for a command type and ignores any later
            // registration for the same type.
            dataProviderFactories.TryAdd(commandType, factory);
        }

        public void manageRoom(IRoomCommand command)
        {
            switch (command.Command)
            {
                // Joining needs no work here, because receive creates a session's provider on
                // first use.
                case RoomMessageType.JOIN_ROOM:
                    break;
                case RoomMessageType.LEAVE_ROOM:
                case RoomMessageType.LEFT_ROOM:
                    leaveRoom(command);
                    break;
                default:
                    break;
            }
        }

        public void receive(IDataCommand command, Func<IDataCommand, bool> publish)
        {
            if (isLoginRequired(command))
            {
                try
                {
                    // PRELOAD commands pass without credentials. Every other command must pass
                    // validateCredentials, which reports failure by throwing rather than by
                    // returning false.
                    if (!isNonCredentialCommand(command))
                    {
                        validateCredentials(command);
                    }
                    else
                    {
                        log.Debug($"command {command.Command} does not require credentials");
                    }
                }
                catch (CodeException e)
                {
                    // A CodeException carries its own error code into the response. The command is
                    // answered and processing stops before any provider runs.
                    log.Warn($"credentials not valid: {e.Code}");
                    command.ResponsePayload = new ErrorResponsePayload(e, e.Code);
                    publish(command);
                    return;
                }
                catch (Exception e)
                {
                    log.Error(e, "can not validate credentials");
                    log.Trace(e);
                    command.ResponsePayload = new ErrorResponsePayload(e, ErrorCode.UNKNOWN);
                    publish(command);
                    return;
                }
            }

            var sessionMap = getSessionMap(command);
            IDataProvider execution = null;
            sessionMap.TryGetValue(command.SessionId, out execution);
            // The provider is replaced when the session has none yet or its current one rejects
            // the command. For example, if session s1 holds a provider for command A and then
            // receives command B, the old provider is disposed of and B's factory supplies a fresh
            // one.
            if (execution == null || !execution.isSupported(command))
            {
                sessionMap.TryRemove(command.SessionId, out execution);
                try
                {
                    execution?.Dispose();
                }
                catch (Exception e)
                {
                    // Disposal errors are only logged, so a failing provider cannot block its
                    // replacement.
                    log.Warn(e,
                        $"have not been able to dispose data provider of session {command.SessionId} and command {command.Command}");
                }

                sessionMap.TryAdd(command.SessionId, getDataProvider(command));
                // Reads back whatever entry the map holds for the session after the add.
                execution = sessionMap[command.SessionId];
            }

            try
            {
                // Provider exceptions become a COMMAND_FAILED payload, so publish below runs once
                // per command whether execution succeeds or fails.
                command.ResponsePayload = execution.execute(command);
            }
            catch (Exception e)
            {
                log.Error(e, "execution of data provider {dataprovider} failed", execution.GetType().Name);
                command.ResponsePayload = new ErrorResponsePayload(e, ErrorCode.COMMAND_FAILED);
            }

            publish(command);
        }

        private bool isLoginRequired(IDataCommand command)
        {
            bool doCheck = true;            // assume check is required, legacy behavior

            try
            {
                if (command.SkipCredentials)
                {
                    doCheck = false;        // flag was set, skip
                    log.Info("SkipCredentials flag was sent. Skipping login.");
                }
            }
            catch (Exception e)
            {
                // If reading the flag throws, the credential check stays required.
                log.Error(e, "Failed to evaluate SkipCredentials flag");
            }

            return doCheck;
        }

        private bool isNonCredentialCommand(IDataCommand command)
        {
            return (command.Command == CommandType.PRELOAD);
        }

        private bool validateCredentials(IDataCommand command)
        {
            // Throws when neither kind of credential is present. When both are present, local
            // credentials win in every branch below.
            if (command.LocalCredentials == null && command.EntraIdCredentials == null)
            {
                throw new CodeException("missing credentials", ErrorCode.INVALID_CREDENTIALS);
            }

            // create state
            if (!securityContexts.ContainsKey(command.RoomId))
            {
                // The room's SecurityContext is built once, from the credentials of the first
                // credentialed command in that room, and every later command in the room reuses
                // it.
                if (command.LocalCredentials != null)
                {
                    log.Info("Using local credentials");
                    securityContexts.TryAdd(command.RoomId, new SecurityContext(command.LocalCredentials));
                }
                else if (command.EntraIdCredentials != null)
                {
                    log.Info("Using EntraId credentials");
                    securityContexts.TryAdd(command.RoomId, new SecurityContext());
                }
            }

            var securityContext = securityContexts[command.RoomId];
            if (command.LocalCredentials != null)
            {
                if (!securityContext.validateLocalCredentials(command.LocalCredentials))
                {
                    throw new CodeException("invalid credentials", ErrorCode.INVALID_CREDENTIALS);
                }
            }
            else if (command.EntraIdCredentials != null)
            {
                if (!securityContext.validateEntraIdCredentials(command.EntraIdCredentials))
                {
                    throw new CodeException("invalid entra id credentials", ErrorCode.INVALID_ENTRAID_CREDENTIALS);
                }
            }

            // The administrator check applies only to commands without EntraId credentials.
            if (command.EntraIdCredentials == null)
            {
                if (!securityContext.isAdministrator())
                {
                    throw new CodeException("user is not an administrator", ErrorCode.NOT_AN_ADMINISTRATOR);
                }
            }


            // Callers ignore this result; failure is signalled only by a CodeException.
            return true;
        }

        private ConcurrentDictionary<string, IDataProvider> getSessionMap(ICommand command)
        {
            // Creates an empty session map the first time a room is seen.
            if (!roomMap.ContainsKey(command.RoomId))
            {
                roomMap.TryAdd(command.RoomId, new ConcurrentDictionary<string, IDataProvider>());
            }

            return roomMap[command.RoomId];
        }

        private IDataProvider getDataProvider(IDataCommand command)
        {
            // Falls back to EmptyDataProvider when no factory is registered for the command type
            // or the registered factory is null.
            if (!dataProviderFactories.ContainsKey(command.Command))
            {
                return new EmptyDataProvider();
            }

            var factory = dataProviderFactories[command.Command];
            if (factory != null)
            {
                return factory.Invoke();
            }
            return new EmptyDataProvider();
        }

        private void leaveRoom(IRoomCommand command)
        {
            // getSessionMap creates an empty map for an unknown room, so leaving a room that was
            // never seen just adds that entry and then removes it.
            foreach (IDataProvider dataProvider in getSessionMap(command).Values)
            {
                dataProvider.Dispose();
            }

            if (roomMap.ContainsKey(command.RoomId))
            {
                var sessionMap = new ConcurrentDictionary<string, IDataProvider>();
                roomMap.TryRemove(command.RoomId, out sessionMap);
            }
        }
    }


}
