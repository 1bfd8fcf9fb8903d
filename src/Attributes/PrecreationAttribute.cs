using System;

namespace Plugin.Sdk.Attributes
{
    /// <summary>
    /// Класс с этим атрибутом создается контейнером при запуске плагина
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PrecreationAttribute : Attribute
    {
    }
}
