using System;
using System.Dynamic;
using Microsoft.Extensions.Logging;

namespace VmbNET;

/// <summary>
/// The dynamic face of a feature over its lazily built <see cref="ReflectedObject"/>: a cast gives the
/// feature object or its value, a member read a deferred property getter (or the <c>Changed</c> event),
/// a member write sets the property and a call gives a deferred method invoker.
/// Public and sealed, so that the runtime binder of a user's cast to a feature interface finds no reference conversion and calls <see cref="TryConvert"/>.
/// </summary>
public sealed class DynamicFeature : DynamicObject
{
    private readonly Lazy<ReflectedObject> _reflectedObject;

    private readonly ILogger? _logger;

    internal DynamicFeature(Func<ReflectedObject?> initializer, ILogger? logger)
    {
        _reflectedObject = new(() => initializer() ?? throw new VmbNETException(_logger, $"No such feature: {Name}"), true);
        _logger = logger;
    }

    public string Name { get; init; } = null!;

    public override bool TryConvert(ConvertBinder binder, out object? result)
    {
        result = _reflectedObject.Value.Convert(binder.Type);
        return true;
    }

    public override bool TryGetMember(GetMemberBinder binder, out object? result)
    {
        result = binder.Name == nameof(IFeature.Changed)
            ? new DynamicEvent<FeatureChangedEventArgs>(((Feature)_reflectedObject.Value.Convert(typeof(Feature))!).ChangedEventProxy, _logger!)
            : new DynamicDeferredPropertyGetter(_reflectedObject, binder.Name, _logger!);
        return true;
    }

    public override bool TrySetMember(SetMemberBinder binder, object? value)
    {
        // "Features.X.Changed += handler" reads, adds to and sets Changed: the DynamicEvent already registered the handler
        if (binder.Name != nameof(IFeature.Changed))
        {
            _reflectedObject.Value.SetProperty(binder.Name, value!, value?.GetType() ?? typeof(object));
        }
        return true;
    }

    public override bool TryInvokeMember(InvokeMemberBinder binder, object?[]? args, out object? result)
    {
        result = new DynamicDeferredMethodInvoker(_reflectedObject, binder.Name, args ?? Array.Empty<object>(), _logger!);
        return true;
    }
}
