using System;
using System.Reflection;
using MethodDecorator.Fody.Interfaces;

namespace SelfUI.Handlers
{
    /// <summary>
    /// İşaretlenen metodun girişini, çıkışını ve hatasını LogHandler ile günlüğe yazar.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Class | AttributeTargets.Assembly | AttributeTargets.Module)]
    public class LogAspectAttribute : Attribute, IMethodDecorator
    {
        private string _name;

        public void Init(object instance, MethodBase method, object[] args)
        {
            // Built once in Init so the entry, exit and exception lines share one Type.Method
            // label; a null DeclaringType gives just ".Method".
            _name = method.DeclaringType?.Name + "." + method.Name;
        }

        public void OnEntry()
        {
            LogHandler.Log(_name + " başladı");
        }

        public void OnExit()
        {
            LogHandler.Log(_name + " bitti");
        }

        public void OnException(Exception exception)
        {
            LogHandler.Log(_name + " hata: " + exception);
        }
    }
}
