/*
 * Wraps one named property of a reflected object as a dynamic value, and reads that property only
 * when the caller converts, compares, combines or dereferences it. Each supported dynamic
 * operation takes the Lazy ReflectedObject's Value and asks it for the property under _name with
 * the binder's type. It then acts on what comes back. Member access, method calls and indexing
 * look the member up on the value's runtime type and wrap the value in a new ReflectedObject that
 * holds just that member, so chains such as a.b.c or a.M() build nested proxies. Every other
 * dynamic operation, and Equals and GetHashCode, throws VmbNETException.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Extensions.Logging;

namespace VmbNET {
    internal class DynamicDeferredPropertyGetter : DynamicObject
    {
        /// <summary>
        /// Value is forced only inside the operations below, so building a getter touches nothing
        /// on the reflected object.
        /// </summary>
        private readonly Lazy<ReflectedObject> _reflectedObject;

        /// <summary>
        /// Passed to GetProperty on every read and quoted in every error message.
        /// </summary>
        private readonly string _name;

        private readonly ILogger _logger;

        public DynamicDeferredPropertyGetter(Lazy<ReflectedObject> reflectedObject, string name, ILogger logger)
        {
            _reflectedObject = reflectedObject;
            _name = name;
            _logger = logger;
        }

        /// <summary>
        /// Handles explicit and implicit casts such as (int)prop by passing the cast's target type
        /// to GetProperty. It returns true unconditionally, so the binder never falls back to its
        /// own conversion.
        /// </summary>
        public override bool TryConvert(ConvertBinder binder, out object? result)
        {
            result = _reflectedObject.Value.GetProperty(_name, binder.Type);
            return true;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // The outer property is read right away. Only the nested member's read is deferred,
            // and it runs on the value captured in the closure below.
            var propertyValue = _reflectedObject.Value.GetProperty(_name, binder.ReturnType);
            // Only public instance properties of the runtime type are considered, so static or
            // non-public members and fields end in the exception below.
            var propertyInfo = propertyValue.GetType().GetProperty(binder.Name, BindingFlags.Instance | BindingFlags.Public);
            if (propertyInfo != null)
            {
                // The new ReflectedObject knows only this one property under binder.Name, so the
                // returned getter can resolve only that name. Further chaining repeats this step
                // one level deeper.
                result = new DynamicDeferredPropertyGetter(
                    new Lazy<ReflectedObject>(() => new ReflectedObject(propertyValue, propertyValue.GetType(), new Dictionary<string, PropertyInfo> { { binder.Name, propertyInfo } }, new Dictionary<string, MethodInfo>(), _logger)),
                    binder.Name,
                    _logger);
                return true;
            }
            throw new VmbNETException(_logger, $"Property \"{_name}\" has no property \"{binder.Name}\".");
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object?[] args, out object? result)
        {
            var propertyValue = _reflectedObject.Value.GetProperty(_name, binder.ReturnType);
            // Lookup by name alone throws AmbiguousMatchException when the runtime type has
            // several public overloads with that name.
            var methodInfo = propertyValue.GetType().GetMethod(binder.Name, BindingFlags.Instance | BindingFlags.Public);
            if (methodInfo != null)
            {
                // The method is found now and the call's args are captured now. The returned
                // invoker gets a ReflectedObject that holds only this method.
                result = new DynamicDeferredMethodInvoker(
                    new Lazy<ReflectedObject>(() => new ReflectedObject(propertyValue, propertyValue.GetType(), new Dictionary<string, PropertyInfo>(), new Dictionary<string, MethodInfo> { { binder.Name, methodInfo } }, _logger)),
                    binder.Name, args,
                    _logger);
                return true;
            }
            throw new VmbNETException(_logger, $"Property \"{_name}\" has no method \"{binder.Name}\".");
        }

        public override bool TryGetIndex(GetIndexBinder binder, object[]? indexes, out object? result)
        {
            var propertyValue = _reflectedObject.Value.GetProperty(_name, binder.ReturnType);
            // get_Item is the getter name the C# compiler gives an indexer, so this finds
            // value[...] on types such as List or Dictionary. Overloaded indexers make this lookup
            // ambiguous.
            var methodInfo = propertyValue.GetType().GetMethod("get_Item", BindingFlags.Instance | BindingFlags.Public);
            if (methodInfo != null)
            {
                // The indexes array is passed on as the argument list for get_Item.
                result = new DynamicDeferredMethodInvoker(
                    new Lazy<ReflectedObject>(() => new ReflectedObject(propertyValue, propertyValue.GetType(), new Dictionary<string, PropertyInfo>(), new Dictionary<string, MethodInfo> { { "get_Item", methodInfo } }, _logger)),
                    "get_Item", indexes,
                    _logger);
                return true;
            }
            throw new VmbNETException(_logger, $"Property \"{_name}\" cannot be indexed.");
        }

        public override bool TryUnaryOperation(UnaryOperationBinder binder, out object? result)
        {
            // Only boolean operations are handled. The value is cast to bool, so a non-bool
            // property fails in the cast before any result is set.
            dynamic thisValue = _reflectedObject.Value.GetProperty(_name, binder.ReturnType);
            switch (binder.Operation)
            {
                case ExpressionType.Not:
                    result = !(bool)thisValue;
                    break;
                // IsTrue and IsFalse are what the dynamic binder asks for when the value is used
                // as a condition, as in if (prop) or with && and ||.
                case ExpressionType.IsTrue:
                    result = (bool)thisValue;
                    break;
                case ExpressionType.IsFalse:
                    result = !(bool)thisValue;
                    break;
                default:
                    throw new VmbNETException(_logger, $"Attempted an invalid unary operation \"{binder.Operation}\" on a property \"{_name}\".");
            }
            return true;
        }

        public override bool TryBinaryOperation(BinaryOperationBinder binder, object arg, out object? result)
        {
            dynamic thisValue = _reflectedObject.Value.GetProperty(_name, binder.ReturnType);
            // The exact-type check unwraps another property getter on the right side to its own
            // value, so prop1 + prop2 adds the two property values. A null arg gives a null type
            // and is used as null.
            bool isOtherObject = arg?.GetType() == this.GetType();
            DynamicDeferredPropertyGetter? other = isOtherObject ? (DynamicDeferredPropertyGetter)arg : null;
            // Both values are dynamic, so each operator below binds at runtime to the real types.
            // With 5 and 3, Add gives 8 and GreaterThan gives true; a pair of types with no such
            // operator throws from the runtime binder.
            dynamic argValue = isOtherObject ? other!._reflectedObject.Value.GetProperty(other!._name, binder.ReturnType) : arg;
            switch (binder.Operation)
            {
                case ExpressionType.Equal:
                    // This calls the underlying value's own Equals, not this class's Equals, which
                    // throws, so == compares property values.
                    result = thisValue.Equals(argValue);
                    break;
                case ExpressionType.NotEqual:
                    result = !thisValue.Equals(argValue);
                    break;
                case ExpressionType.And:
                    result = thisValue & argValue;
                    break;
                case ExpressionType.Or:
                    result = thisValue | argValue;
                    break;
                case ExpressionType.Add:
                // Compound assignments compute the same value as the plain operator. Storing it
                // back into the target is left to the caller's dynamic assignment.
                case ExpressionType.AddAssign:
                    result = thisValue + argValue;
                    break;
                case ExpressionType.Subtract:
                case ExpressionType.SubtractAssign:
                    result = thisValue - argValue;
                    break;
                case ExpressionType.Multiply:
                case ExpressionType.MultiplyAssign:
                    result = thisValue * argValue;
                    break;
                case ExpressionType.Divide:
                case ExpressionType.DivideAssign:
                    result = thisValue / argValue;
                    break;
                case ExpressionType.GreaterThan:
                    result = thisValue > argValue;
                    break;
                case ExpressionType.LessThan:
                    result = thisValue < argValue;
                    break;
                case ExpressionType.GreaterThanOrEqual:
                    result = thisValue >= argValue;
                    break;
                case ExpressionType.LessThanOrEqual:
                    result = thisValue <= argValue;
                    break;
                default:
                    throw new VmbNETException(_logger, $"Attempted an invalid binary operation \"{binder.Operation}\" on a property \"{_name}\".");
            }
            return true;
        }

        /// <summary>
        /// Reads with typeof(object) as the requested type and returns the value's own string form,
        /// so printing or interpolating the proxy shows the property value.
        /// </summary>
        public override string ToString()
        {
            return _reflectedObject.Value.GetProperty(_name, typeof(object)).ToString()!;
        }




        /// <summary>
        /// This and the overrides below reject writes, deletion, invocation, construction and index
        /// assignment by throwing, so the proxy is read-only.
        /// </summary>
        public override bool TrySetMember(SetMemberBinder binder, object? value)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicDeferredPropertyGetter)}.{nameof(TrySetMember)}()] of a property. Name: {_name}.");
        }

        /// <summary>
        /// Equals and GetHashCode throw, so a getter cannot serve as a dictionary or hash-set key.
        /// Comparisons must go through == or !=, which reach TryBinaryOperation.
        /// </summary>
        public override bool Equals(object obj)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicDeferredPropertyGetter)}.{nameof(Equals)}()] of a property. Name: {_name}.");
        }

        public override int GetHashCode()
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicDeferredPropertyGetter)}.{nameof(GetHashCode)}()] of a property. Name: {_name}.");
        }

        public override bool TryCreateInstance(CreateInstanceBinder binder, object?[]? args, out object? result)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicDeferredPropertyGetter)}.{nameof(TryCreateInstance)}()] of a property. Name: {_name}.");
        }

        public override bool TryDeleteIndex(DeleteIndexBinder binder, object?[] indexes)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicDeferredPropertyGetter)}.{nameof(TryDeleteIndex)}()] of a property. Name: {_name}.");
        }

        public override bool TryDeleteMember(DeleteMemberBinder binder)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicDeferredPropertyGetter)}.{nameof(TryDeleteMember)}()] of a property. Name: {_name}.");
        }

        public override bool TryInvoke(InvokeBinder binder, object?[]? args, out object? result)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicDeferredPropertyGetter)}.{nameof(TryInvoke)}()] of a property. Name: {_name}.");
        }
        
        public override bool TrySetIndex(SetIndexBinder binder, object?[]? indexes, object? value)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicDeferredPropertyGetter)}.{nameof(TrySetIndex)}()] of a property. Name: {_name}.");
        }
    }
}
