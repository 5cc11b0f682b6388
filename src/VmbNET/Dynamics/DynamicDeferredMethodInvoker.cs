/*
 * Wraps a named method on a lazily reflected object so that dynamic code can call it and decide
 * later how the outcome is used. The constructor first asks ReflectedObject to run the method as
 * void. If that reports a call, the outcome is treated as void; otherwise conversion and unary
 * operators run the method again with the type the binder asks for. Binary operators always run it
 * again. Member access on the outcome yields a DynamicDeferredPropertyGetter or another
 * DynamicDeferredMethodInvoker, each built over a ReflectedObject that maps just the one member
 * requested. Every other dynamic operation, and Equals and GetHashCode, throws VmbNETException.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;

namespace VmbNET
{
    internal class DynamicDeferredMethodInvoker : DynamicObject
    {
        /// <summary>
        /// Reading Value in the constructor forces this to be built as soon as the invoker is
        /// created.
        /// </summary>
        private readonly Lazy<ReflectedObject> _reflectedObject;
        private readonly string _name;
        /// <summary>
        /// The same argument array is passed on every later invocation, so each evaluation repeats
        /// the call with identical inputs.
        /// </summary>
        private readonly object[] _args;
        /// <summary>
        /// Set from the out flag of the void attempt in the constructor; when true, conversions to
        /// a value throw instead of invoking again.
        /// </summary>
        private readonly bool _wasInvoked;
        private readonly ILogger _logger;

        public DynamicDeferredMethodInvoker(Lazy<ReflectedObject> reflectedObject, string name, object[] args, ILogger logger)
        {
            _reflectedObject = reflectedObject;
            _name = name;
            _args = args;
            // The void attempt happens during construction, so a chained call made through
            // TryInvokeMember is attempted as soon as its invoker exists, not when its result is
            // used.
            _reflectedObject.Value.InvokeMethod(_name, _args, typeof(void), true, out _wasInvoked);
            _logger = logger;
        }

        /// <summary>
        /// Handles a cast of the dynamic value, for example assigning it to an int: the method is
        /// invoked again with int as the requested return type and that value becomes the result.
        /// </summary>
        public override bool TryConvert(ConvertBinder binder, out dynamic? result)
        {
            result = null;
            if (!_wasInvoked)
                result = _reflectedObject.Value.InvokeMethod(_name, _args, binder.Type, false, out _);
            else
                throw new VmbNETException(_logger, $"Cannot assign method's void returned value to a \"{binder.Type}\".");
            // Success is always reported; failure surfaces only as an exception.
            return true;
        }

        public override bool TryGetMember(GetMemberBinder binder, out dynamic? result)
        {
            // "get_Item" is the compiled name of an indexer getter, so for it the stored arguments
            // act as the index and the method is invoked; any other name is read as a property,
            // requested with the binder's return type.
            var propertyValue = _name != "get_Item" ? _reflectedObject.Value.GetProperty(_name, binder.ReturnType) : _reflectedObject.Value.InvokeMethod(_name, _args, binder.ReturnType, false, out _);

            // Only a public instance property of the value's runtime type qualifies; static or
            // non-public ones fall through to the exception.
            var propertyInfo = propertyValue.GetType().GetProperty(binder.Name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (propertyInfo is not null)
            {
                // The new ReflectedObject maps only this one property, so the getter built over it
                // reaches nothing else on the value.
                result = new DynamicDeferredPropertyGetter(new Lazy<ReflectedObject>(() => new ReflectedObject(propertyValue, propertyValue.GetType(), new Dictionary<string, System.Reflection.PropertyInfo>{ { binder.Name, propertyInfo } }, new Dictionary<string, System.Reflection.MethodInfo>(), _logger)), binder.Name, _logger);
                return true;
            }
            else
            {
                throw new VmbNETException(_logger, $"Method \"{_name}\" has no property \"{binder.Name}\".");
            }
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[]? args, out dynamic? result)
        {
            // For TaskedRun the member name and arguments of this call are ignored, and the stored
            // method is invoked with its own stored arguments.
            if (_name == nameof(Utilities.TaskedRun))
            {
                result = _reflectedObject.Value.InvokeMethod(_name, _args, binder.ReturnType, false, out _);
                return true;
            }

            // Otherwise _name is read as a property, and binder.Name is looked up as a public
            // instance method on that value's runtime type.
            var propertyValue = _reflectedObject.Value.GetProperty(_name, binder.ReturnType);
            var methodInfo = propertyValue.GetType().GetMethod(binder.Name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (methodInfo is not null)
            {
                // The nested invoker receives this call's arguments and, through its constructor,
                // immediately tries to run the method as void.
                result = new DynamicDeferredMethodInvoker(new Lazy<ReflectedObject>(() => new ReflectedObject(propertyValue, propertyValue.GetType(), new Dictionary<string, System.Reflection.PropertyInfo>(), new Dictionary<string, System.Reflection.MethodInfo>{ { binder.Name, methodInfo } }, _logger)), binder.Name, args!, _logger);
                return true;
            }
            else
            {
                throw new VmbNETException(_logger, $"Property \"{_name}\" has no method \"{binder.Name}\".");
            }
        }

        public override bool TryUnaryOperation(UnaryOperationBinder binder, out dynamic? result)
        {
            result = null;
            // The method is invoked again here, requested as bool, and the switch below casts that
            // value.
            if (!_wasInvoked)
                result = _reflectedObject.Value.InvokeMethod(_name, _args, typeof(bool), false, out _);
            else
                throw new VmbNETException(_logger, "Cannot assign method's void returned value to a bool.");
            switch (binder.Operation)
            {
                case ExpressionType.Not:
                    result = !(bool)result;
                    break;
                case ExpressionType.IsTrue:
                    result = (bool)result;
                    break;
                // IsFalse must report true when the operand is false, so it negates like Not: a
                // method returning false yields true here.
                case ExpressionType.IsFalse:
                    result = !(bool)result;
                    break;
                default:
                    throw new VmbNETException(_logger, $"Attempted an invalid unary operation \"{binder.Operation}\" on a property \"{_name}\".");
            }
            return true;
        }

        public override bool TryBinaryOperation(BinaryOperationBinder binder, object arg, out dynamic result)
        {
            // Both operands are evaluated afresh on each operation, with the binder's return type
            // as the requested type.
            dynamic? thisResult = _reflectedObject.Value.InvokeMethod(_name, _args, binder.ReturnType, false, out _);
            // When the right operand is another invoker of exactly this type, its method is run
            // the same way; any other value, null included, is used unchanged. Example: the left
            // invocation gives 3, the right operand is 4 and the operation is Add, so the result
            // is 7.
            dynamic? argResult = (arg?.GetType() == GetType()) ? ((DynamicDeferredMethodInvoker) arg)._reflectedObject.Value.InvokeMethod(((DynamicDeferredMethodInvoker) arg)._name, ((DynamicDeferredMethodInvoker) arg)._args, binder.ReturnType, false, out _) : arg;
            switch (binder.Operation)
            {
                case ExpressionType.Equal:
                    // Equality goes through the left result's Equals, not through this class's
                    // Equals, which throws.
                    result = thisResult.Equals(argResult);
                    break;
                case ExpressionType.NotEqual:
                    result = !thisResult.Equals(argResult);
                    break;
                case ExpressionType.And:
                    result = thisResult && argResult;
                    break;
                case ExpressionType.Or:
                    result = thisResult || argResult;
                    break;
                case ExpressionType.Add:
                    result = thisResult + argResult;
                    break;
                case ExpressionType.Subtract:
                    result = thisResult - argResult;
                    break;
                case ExpressionType.Multiply:
                    result = thisResult * argResult;
                    break;
                case ExpressionType.Divide:
                    result = thisResult / argResult;
                    break;
                case ExpressionType.GreaterThan:
                    result = thisResult > argResult;
                    break;
                case ExpressionType.LessThan:
                    result = thisResult < argResult;
                    break;
                case ExpressionType.GreaterThanOrEqual:
                    result = thisResult >= argResult;
                    break;
                case ExpressionType.LessThanOrEqual:
                    result = thisResult <= argResult;
                    break;
                default:
                    throw new VmbNETException(_logger, $"Attempted an invalid binary operation \"{binder.Operation}\" on a method \"{_name}\".");
            }
            return true;
        }

        /// <summary>
        /// Each override from here on rejects the operation with a VmbNETException that names the
        /// wrapped method.
        /// </summary>
        public override bool TrySetMember(SetMemberBinder binder, dynamic? value)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicDeferredMethodInvoker)}.{nameof(TrySetMember)}()] of a property. Name: {_name}.");
        }

        /// <summary>
        /// Because Equals and GetHashCode throw, an invoker cannot be compared directly or used as
        /// a hash key; comparisons have to go through TryBinaryOperation.
        /// </summary>
        public override bool Equals(object? obj)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicDeferredMethodInvoker)}.{nameof(Equals)}()] of a property. Name: {_name}.");
        }

        public override int GetHashCode()
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicDeferredMethodInvoker)}.{nameof(GetHashCode)}()] of a property. Name: {_name}.");
        }

        public override bool TryCreateInstance(CreateInstanceBinder binder, object[]? args, out dynamic? result)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicDeferredMethodInvoker)}.{nameof(TryCreateInstance)}()] of a property. Name: {_name}.");
        }

        public override bool TryDeleteIndex(DeleteIndexBinder binder, object[]? indexes)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicDeferredMethodInvoker)}.{nameof(TryDeleteIndex)}()] of a property. Name: {_name}.");
        }

        public override bool TryDeleteMember(DeleteMemberBinder binder)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicDeferredMethodInvoker)}.{nameof(TryDeleteMember)}()] of a property. Name: {_name}.");
        }

        /// <summary>
        /// Indexing the invoker itself throws; within this class an indexer is read only through
        /// the "get_Item" path in TryGetMember.
        /// </summary>
        public override bool TryGetIndex(GetIndexBinder binder, object[]? indexes, out dynamic? result)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicDeferredMethodInvoker)}.{nameof(TryGetIndex)}()] of a property. Name: {_name}.");
        }

        /// <summary>
        /// Calling the invoker as a delegate throws; calls on the method's result go through
        /// TryInvokeMember.
        /// </summary>
        public override bool TryInvoke(InvokeBinder binder, object[]? args, out dynamic? result)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicDeferredMethodInvoker)}.{nameof(TryInvoke)}()] of a property. Name: {_name}.");
        }

        public override bool TrySetIndex(SetIndexBinder binder, object[]? indexes, dynamic? value)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicDeferredMethodInvoker)}.{nameof(TrySetIndex)}()] of a property. Name: {_name}.");
        }
    }
}
