using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Microsoft.Extensions.Logging;

namespace VmbNET {
  /// <summary>
  /// A reflected object instance that's meant to be passed as an argument
  ///   of its "Convert" method.
  /// </summary>
  internal class ReflectedObject {

    /// <summary>
    /// The reflected instance of a type.
    /// </summary>
    protected readonly object _actualObject;

    /// <summary>
    /// The system reflected type of "_actualObject".
    /// </summary>
    protected readonly System.Type _systemType;

    /// <summary>
    /// All the available properties of a type.
    /// </summary>
    private readonly Dictionary<string, PropertyInfo> _propertyMap;

    /// <summary>
    /// All the available methods of a type.
    /// </summary>
    private readonly Dictionary<string, MethodInfo> _methodMap;

    /// <summary>
    /// May be null; it is only passed on to the VmbNETException constructors.
    /// </summary>
    private readonly ILogger? _logger;

    /// <summary>
    /// The maps are kept by reference, and ReflectedFeature passes the same static per-type maps to
    /// every instance, so they must not be changed through this object.
    /// </summary>
    public ReflectedObject(object actualObject,
                           Type systemType,
                           Dictionary<string, PropertyInfo> propertyMap,
                           Dictionary<string, MethodInfo> methodMap,
                           ILogger? logger) {
      _actualObject = actualObject;
      _systemType = systemType;
      _propertyMap = propertyMap;
      _methodMap = methodMap;
      _logger = logger;
    }

    /// <summary>
    /// Invokes an available method of "_actualObject".
    /// </summary>
    /// <param name="name">
    /// The name of the method to invoke.
    /// </param>
    /// <param name="arguments">
    /// The arguments to invoke the method with. If the method being invoked
    ///   does not have any parameters, or sets an argument to "default", then
    ///   set the argument to null.
    /// </param>
    /// <param name="type">
    /// The type of the object returned by the method if the method doesn't
    ///   return "void"; otherwise, this method must be set to "typeof(void)"
    ///   object.
    /// </param>
    /// <param name="invokeIfExclusivelyReturnTypeIsVoid">
    /// If true, invokes a method only if its return type is of exclusively
    ///   "void"; otherwise, only false such that method is of all types other
    ///   than "void" or "bool" types.
    /// </param>
    /// <param name="wasInvoked">
    /// Output parameter that indicates if the method was invoked or not. False
    ///   if its return type did not match "invokeIfExclusivelyReturnTypeIsVoid";
    ///   otherwise, true.
    /// </param>
    /// <exception cref="VmbNETException">
    /// Thrown if no "_actualObject" of a type of a sub-class of
    ///   "IFeature" method exists with the parameters "name",
    ///   "arguments", or "type". Or if "type" isn't "void" and the corresponding
    ///   method's return type isn't of "typeof(object)" type or exactly "type".
    /// </exception>
    /// <returns>
    /// Null if the method was not invoked (see "wasInvoked"). Otherwise,
    ///   returns the result of a call to a method that may be of "void".
    /// </returns>
    public object? InvokeMethod(string name, object?[] arguments, Type type, bool invokeIfExclusivelyReturnTypeIsVoid, out bool wasInvoked) {
      // Lookup is by key, so overloads must already be keyed apart, as ReflectedFeature does with
      // "Run" and "TaskedRun".
      if(!_methodMap.TryGetValue(name, out var method)) {
        throw new VmbNETException(_logger, $"Attempted to invoke a type \"{_systemType}\" object's method \"{name}\", but no such method exists.");
      }
      // True skips every non-void method and false skips every void method, for example a
      // bool-returning method with the flag true. A skipped method returns null with no argument
      // or type check.
      if(invokeIfExclusivelyReturnTypeIsVoid == (method.ReturnType != typeof(void))) {
        wasInvoked = false;
        return null;
      }
      // The count must match exactly; parameters with defaults are not filled in, so each one
      // needs an entry, null included.
      int expectedParameterCount = method.GetParameters().Length;
      if(arguments.Length != expectedParameterCount) {
        throw new VmbNETException(_logger, $"Attempted to invoke a type \"{_systemType}\" object's method \"{name}\" with {arguments.Length} arguments, but {expectedParameterCount} argument{(expectedParameterCount != 1 ? "s" : "")} are required.");
      }
      // "object" accepts any return type; otherwise the type must be the exact return type or an
      // interface it implements. A base class that is not an interface is rejected.
      if(type != typeof(object) && type != method.ReturnType && method.ReturnType.GetInterfaces().Contains(type) == false) {
        throw new VmbNETException(_logger, $"Method \"{name}\" of a type \"{_systemType}\" object has a return type of \"{method.ReturnType}\", not \"{type}\".");
      }
      wasInvoked = true;
      try {
        // The feature's own exception is rethrown in place of the reflection wrapper.
        return method.Invoke(_actualObject, BindingFlags.Default, null, arguments, null);
      } catch(TargetInvocationException exception) {
        throw exception.InnerException!;
      }
    }

    /// <summary>
    /// Sets an available property of "_actualObject".
    /// </summary>
    /// <param name="name">
    /// The name of the property to set.
    /// </param>
    /// <param name="value">
    /// The value to set the property to.
    /// </param>
    /// <param name="type">
    /// The type of the value to be set to the property.
    /// </param>
    /// <exception cref="VmbNETException">
    /// Thrown if no "_actualObject" of a type of a sub-class of
    ///   "IFeature" property exists with the parameter "name" or if
    ///   that property is of "Get Only" accessability, or "type" doesn't
    ///   match the corresponding property's type.
    /// </exception>
    public void SetProperty(string name, object value, Type type) {
      if(!_propertyMap.TryGetValue(name, out var property)) {
        throw new VmbNETException(_logger, $"Attempted to set a type \"{_systemType}\" object's property \"{name}\", but no such property exists.");
      }
      // Unlike GetProperty, this accepts a value type assignable to the property type. A primitive
      // pair that fails these checks, such as int to a double property, is left to SetValue
      // instead of being rejected here.
      if(type != typeof(object) && type != property.PropertyType && !property.PropertyType.GetInterfaces().Contains(type) && !property.PropertyType.IsAssignableFrom(type)) {
        if(!property.PropertyType.IsPrimitive || !type.IsPrimitive) {
          throw new VmbNETException(_logger, $"Attempted to set a type \"{_systemType}\" object's property \"{name}\" to a value of type \"{type}\", but type \"{property.PropertyType}\" is required.");
        }
      }
      try {
        property.SetValue(_actualObject, value, BindingFlags.Default, null, null, null);
      } catch(TargetInvocationException exception) {
        throw exception.InnerException!;
      } catch(System.ArgumentException) {
        throw new VmbNETException(_logger, $"Attempted to set a type \"{_systemType}\" object's property \"{name}\", which is get only.");
      }
    }

    /// <summary>
    /// Gets an available property of "_actualObject".
    /// </summary>
    /// <param name="name">
    /// The name of the property to get.
    /// </param>
    /// <param name="type">
    /// The type as which the property is to be returned.
    /// </param>
    /// <exception cref="VmbNETException">
    /// Thrown if no "_actualObject" of a type of a sub-class of
    ///   "IFeature" property exists with the parameter "name"
    ///   or "type" doesn't match the corresponding property's type.
    /// </exception>
    public object? GetProperty(string name, Type type) {
      if(!_propertyMap.TryGetValue(name, out var property)) {
        throw new VmbNETException(_logger, $"Attempted to get a type \"{_systemType}\" object's property \"{name}\", but no such property exists.");
      }
      // Accepts a base type or interface of the property type. A mismatched primitive pair is let
      // through, and the boxed value keeps the property's own type, for example a boxed int when
      // long was requested, so the caller must convert it.
      if(type != typeof(object) && type != property.PropertyType && property.PropertyType.GetInterfaces().Contains(type) == false && type.IsAssignableFrom(property.PropertyType) == false) {
        if(!property.PropertyType.IsPrimitive || !type.IsPrimitive) {
          throw new VmbNETException(_logger, $"Attempted to get a type \"{_systemType}\" object's property \"{name}\" as a type \"{type}\", but type \"{property.PropertyType}\" is required.");
        }
      }
      try {
        return property.GetValue(_actualObject, BindingFlags.Default, null, null, null);
      } catch(TargetInvocationException exception) {
        throw exception.InnerException!;
      }
    }

    /// <summary>
    /// Converts this reflected object instance to an object that can be cast
    ///   to the specified type.
    /// </summary>
    /// <remarks>
    /// May throw if this method isn't overriden by a sub-class of
    ///   "ReflectedObject".
    /// </remarks>
    /// <param name="type">
    /// The type to convert this reflected object instance to.
    /// </param>
    /// <returns>
    /// Always thrown, except if overriden by a sub-class of
    ///   "ReflectedObject".
    /// </returns>
    public virtual object? Convert(Type type) {
      // The base class always throws; ReflectedFeature supplies the override.
      throw new VmbNETException(_logger, "ReflectedObject's sub class does not override \"Convert\" method.");
    }
  }
}
