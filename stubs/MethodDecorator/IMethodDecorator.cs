// Stand-in for the interface of MethodDecorator.Fody, which no registry serves.
// Only the interface: nothing weaves the attributes that implement it.
using System;
using System.Reflection;

namespace MethodDecorator.Fody.Interfaces
{
    /// <summary>
    /// Bir metodun girişinde, çıkışında ve hatasında çağrılan süsleyici.
    /// </summary>
    public interface IMethodDecorator
    {
        void Init(object instance, MethodBase method, object[] args);

        void OnEntry();

        void OnExit();

        void OnException(Exception exception);
    }
}
