/*
 * Singleton whose construction calls Register on each injected command registrar, so the commands
 * exist once this service is resolved.
 */
using Calabash.Common;
using Calabash.Common.Messages;
using Plugin.Abstract;
using System.Collections.Generic;

namespace Plugin.UI
{
  [Inject(LifetimeType.Singleton)]
  public class CommandRegisterService : ICommandRegisterService
  {
    public CommandRegisterService(IEnumerable<ICommandRegister> commandRegisters, IMessageBus messageBus)
    {
      foreach (var item in commandRegisters)
      {
        item.Register();
      }
    }
  }
}
