/*
 * Messenger message types: one carries a string value, the other an InformacionBoton value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using Tallenix.Code;

namespace IxleTec.ViewModels
{
    public class MyAutenticar(string value) : ValueChangedMessage<string>(value)
    {
    }

    public class MyInformacionBoton(InformacionBoton value) : ValueChangedMessage<InformacionBoton>(value)
    {
    }
}
