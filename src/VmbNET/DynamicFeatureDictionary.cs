/*
 * Exposes a read-only map of DynamicFeature objects by name as a dynamic object, so callers can
 * write feature names as members. A member read, member set, call or index is resolved against the
 * map's own reflected properties or methods first, then against feature names. An unknown name
 * read as a member gives a placeholder feature, and an unknown name set, called or indexed throws
 * VmbNETException. Converting to the non-generic IEnumerable yields the features. Every other
 * dynamic operation, and Equals and GetHashCode, throws VmbNETException.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace VmbNET;

/// <summary>
/// The property and method tables are built lazily on first member read or call, so creating an
/// instance does no reflection.
/// </summary>
public sealed class DynamicFeatureDictionary : DynamicObject
{
    private readonly IReadOnlyDictionary<string, DynamicFeature> _featureDictionary;
    private readonly Lazy<Dictionary<string, PropertyInfo>> _featureDictionaryProperties;
    private readonly Lazy<Dictionary<string, MethodInfo>> _featureDictionaryMethods;
    private readonly ILogger? _logger;

    public DynamicFeatureDictionary(IReadOnlyDictionary<string, DynamicFeature> featureDictionary, ILogger? logger)
    {
        _featureDictionary = featureDictionary;
        // Reflecting on an interface type returns only the members it declares, so the inherited
        // interfaces are concatenated in. Grouping by name keeps the first hit, which comes from
        // IReadOnlyDictionary itself and then from the interfaces in GetInterfaces order.
        _featureDictionaryProperties = new(() => new[]
        {
            typeof(IReadOnlyDictionary<string, DynamicFeature>),
        }
        .Concat(typeof(IReadOnlyDictionary<string, DynamicFeature>).GetInterfaces())
        .SelectMany(type => type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        .GroupBy(propertyInfo => propertyInfo.Name)
        .Select(grouping => grouping.First())
        .ToDictionary(propertyInfo => propertyInfo.Name, propertyInfo => propertyInfo));
        // Overloads and same-named methods from several interfaces collapse to one MethodInfo, so
        // only the first method found for a name, such as GetEnumerator, can be called this way.
        _featureDictionaryMethods = new(() => new[]
        {
            typeof(IReadOnlyDictionary<string, DynamicFeature>),
        }
        .Concat(typeof(IReadOnlyDictionary<string, DynamicFeature>).GetInterfaces())
        .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
        .GroupBy(methodInfo => methodInfo.Name)
        .Select(grouping => grouping.First())
        .ToDictionary(methodInfo => methodInfo.Name, methodInfo => methodInfo));
        _logger = logger;
    }

    public override bool TryGetMember(GetMemberBinder binder, out object? result)
    {
        // Dictionary properties win over feature names, so a feature named like Count or Keys is
        // only reachable through the indexer.
        if (_featureDictionaryProperties.Value.TryGetValue(binder.Name, out var propertyInfo))
        {
            try
            {
                result = propertyInfo.GetValue(_featureDictionary);
            }
            catch (TargetInvocationException ex)
            {
                // The reflection wrapper is unwrapped so the caller sees the exception the
                // dictionary member threw.
                throw ex.InnerException!;
            }
        }
        else if (_featureDictionary.TryGetValue(binder.Name, out var feature))
        {
            result = feature;
        }
        else
        {
            // An unknown name does not fail the bind: it yields a feature whose value getter
            // returns null, which is why this method always returns true.
            result = new DynamicFeature(() => null, _logger) { Name = binder.Name };
        }

        return true;
    }

    public override bool TrySetMember(SetMemberBinder binder, object? value)
    {
        // The dynamic cast binds Value on the feature's runtime type, so the assignment goes
        // through that type's own Value setter.
        try
        {
            ((dynamic)_featureDictionary[binder.Name]).Value = value!;
        }
        catch (KeyNotFoundException)
        {
            throw new VmbNETException(_logger, $"No such feature: {binder.Name} for setting");
        }

        return true;
    }

    public override bool TryInvokeMember(InvokeMemberBinder binder, object?[]? args, out object? result)
    {
        if (_featureDictionaryMethods.Value.TryGetValue(binder.Name, out var methodInfo))
        {
            try
            {
                result = methodInfo.Invoke(_featureDictionary, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException!;
            }
        }
        else if (_featureDictionary.TryGetValue(binder.Name, out var feature))
        {
            // With one or more arguments, only the first is used, and it goes to TaskedRun. With
            // null or no arguments, Run is called. For example, Features.X(5) becomes
            // TaskedRun(5).
            result = args?.Length > 0 ? ((dynamic)feature).TaskedRun(args[0]) : ((dynamic)feature).Run();
        }
        else
        {
            throw new VmbNETException(_logger, $"No such feature: {binder.Name} for running");
        }

        return true;
    }

    public override bool TryConvert(ConvertBinder binder, out object? result)
    {
        // Only exactly the non-generic IEnumerable is accepted, which is what a foreach over a
        // dynamic value asks for. IEnumerable<T> or any other type throws.
        if (binder.ReturnType == typeof(IEnumerable))
        {
            result = _featureDictionary.Values;
            return true;
        }

        throw new VmbNETException(_logger, $"Cannot convert Features to type {binder.ReturnType}");
    }

    public override bool TryGetIndex(GetIndexBinder binder, object?[]? indexes, out object? result)
    {
        try
        {
            // Only the first index is used, and it must be a string. Any other type raises
            // InvalidCastException, which is not wrapped.
            result = _featureDictionary[(string)indexes![0]!];
        }
        catch (KeyNotFoundException)
        {
            throw new VmbNETException(_logger, $"No such feature: {indexes![0]}");
        }

        return true;
    }

    public override bool Equals(object? obj)
    {
        // Because these throw, the instance cannot be compared or placed in a hash-based
        // collection.
        throw new VmbNETException(_logger, "Invalid use [DynamicObject.Equals()] of property Features");
    }

    public override int GetHashCode()
    {
        throw new VmbNETException(_logger, "Invalid use [DynamicObject.GetHashCode()] of property Features");
    }

    public override bool TryBinaryOperation(BinaryOperationBinder binder, object? arg, out object? result)
    {
        // Overriding these to throw gives a VmbNETException for unsupported dynamic operations
        // instead of the binder's default failure.
        throw new VmbNETException(_logger, "Invalid use [DynamicObject.TryBinaryOperation()] of property Features");
    }

    public override bool TryCreateInstance(CreateInstanceBinder binder, object?[]? args, out object? result)
    {
        throw new VmbNETException(_logger, "Invalid use [DynamicObject.TryCreateInstance()] of property Features");
    }

    public override bool TryDeleteIndex(DeleteIndexBinder binder, object?[]? indexes)
    {
        throw new VmbNETException(_logger, "Invalid use [DynamicObject.TryDeleteIndex()] of property Features");
    }

    public override bool TryDeleteMember(DeleteMemberBinder binder)
    {
        throw new VmbNETException(_logger, "Invalid use [DynamicObject.TryDeleteMember()] of property Features");
    }

    public override bool TryInvoke(InvokeBinder binder, object?[]? args, out object? result)
    {
        throw new VmbNETException(_logger, "Invalid use [DynamicObject.TryInvoke()] of property Features");
    }

    public override bool TrySetIndex(SetIndexBinder binder, object?[]? indexes, object? value)
    {
        throw new VmbNETException(_logger, "Invalid use [DynamicObject.TrySetIndex()] of property Features");
    }

    public override bool TryUnaryOperation(UnaryOperationBinder binder, out object? result)
    {
        throw new VmbNETException(_logger, "Invalid use [DynamicObject.TryUnaryOperation()] of property Features");
    }
}
