using System;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace LavanderiaPOS.Services.Red
{
    /// <summary>
    /// Proxy dinámico (RealProxy): implementa una interfaz de repositorio interceptando
    /// CADA llamada y reenviándola por el RemoteInvoker. El código de la aplicación sigue
    /// usando interfaces; solo cambia la implementación que se le da.
    /// </summary>
    public class RepositoryProxy : RealProxy
    {
        readonly Type _interfaz;
        readonly RemoteInvoker _invoker;

        RepositoryProxy(Type interfaz, RemoteInvoker invoker) : base(interfaz)
        {
            _interfaz = interfaz;
            _invoker = invoker;
        }

        public static T Crear<T>(RemoteInvoker invoker) where T : class
        {
            return (T)new RepositoryProxy(typeof(T), invoker).GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var mi = (MethodInfo)call.MethodBase;
            try
            {
                object resultado = _invoker.Invoke(_interfaz, mi, call.InArgs);
                return new ReturnMessage(resultado, null, 0, call.LogicalCallContext, call);
            }
            catch (Exception ex)
            {
                return new ReturnMessage(ex, call);
            }
        }
    }
}
