// Stand-in for the POS front's plugin API: the front is a whole host program that no registry
// serves, so this in-memory version only lets the SDK's code run. See README.md.
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Subjects;

namespace Resto.Front.Api
{
    /// <summary>A plugin's entry class: the front creates it on load and disposes it on unload.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>A payment system that a plugin hands to the front.</summary>
    public interface IPaymentProcessor
    {
    }

    /// <summary>A cheque task processor that a plugin hands to the front.</summary>
    public interface IChequeTaskProcessor
    {
    }

    /// <summary>What the front gives a plugin. The host's part sets each member.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; } = new OperationService();

        public static INotificationService Notifications { get; set; } = new NotificationService();

        public static IntegrationService Integration { get; set; } = new();

        public static FrontLog Log { get; set; } = new();
    }

    /// <summary>Front events a plugin can subscribe to.</summary>
    public interface INotificationService
    {
        IObservable<IScreen> ScreenChanged { get; }

        RequestHandlers<IDictionary<string, string>, IReadOnlyCollection<string>?> BeforeCustomDataClear { get; }
    }

    /// <summary>In-memory notifications; the host's part raises them.</summary>
    public sealed class NotificationService : INotificationService
    {
        private readonly Subject<IScreen> _screenChanged = new();

        public IObservable<IScreen> ScreenChanged => _screenChanged;

        public RequestHandlers<IDictionary<string, string>, IReadOnlyCollection<string>?> BeforeCustomDataClear { get; } = new();

        public void RaiseScreenChanged(IScreen screen) => _screenChanged.OnNext(screen);
    }

    /// <summary>Where the front keeps its files; the host's part chooses the folder.</summary>
    public sealed class IntegrationService
    {
        public string ConfigsDirectoryPath { get; set; } = Directory.GetCurrentDirectory();

        public string GetConfigsDirectoryPath() => ConfigsDirectoryPath;
    }

    /// <summary>The front's log: written to the console and kept for the host's part to read.</summary>
    public sealed class FrontLog
    {
        public ConcurrentQueue<(string Level, string Message, Exception? Exception)> Entries { get; } = new();

        public void Info(string message) => Write("INFO", message, null);

        public void Warn(string message) => Write("WARN", message, null);

        public void Error(string message) => Write("ERROR", message, null);

        public void Error(string message, Exception exception)
            => Write("ERROR", message, exception ?? throw new ArgumentNullException(nameof(exception)));

        private void Write(string level, string message, Exception? exception)
        {
            Entries.Enqueue((level, message, exception));
            Console.WriteLine($"[{level}] {message}{(exception is null ? "" : " " + exception)}");
        }
    }
}

namespace Resto.Front.Api.Extensions
{
    /// <summary>Handlers that the front asks before it acts; a subscription is undone by disposing it.</summary>
    public sealed class RequestHandlers<TRequest, TResult>
    {
        private readonly List<Func<TRequest, TResult>> _handlers = new();

        public IDisposable Subscribe(Func<TRequest, TResult> handler) => OperationService.Register(_handlers, handler);
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    /// <summary>Marks a member that may return null.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CanBeNullAttribute : Attribute
    {
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string message) : base(message) { }
    }

    public class ConstraintViolationException : Exception
    {
        public ConstraintViolationException(string message) : base(message) { }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }

    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message) : base(message) { }
    }

    public class ExternalOperationFailedException : Exception
    {
        public ExternalOperationFailedException(string message) : base(message) { }
    }
}
