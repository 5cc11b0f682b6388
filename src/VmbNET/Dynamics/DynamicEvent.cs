/*
 * Lets dynamic code attach and detach handlers on an event through += and -= on an EventProxy.
 * TryBinaryOperation is the only working path: it casts the right-hand side to
 * EventHandler<TEventArgs> and applies the proxy's + or - operator. It keeps the proxy that
 * results and returns it. Every other dynamic operation throws VmbNETException, including reading,
 * converting or invoking the event, and Equals and GetHashCode.
 */
using System;
using System.Dynamic;
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;

namespace VmbNET {
    /// <summary>
    /// The type parameter fixes the exact delegate type that the handler cast in TryBinaryOperation
    /// demands.
    /// </summary>
    internal class DynamicEvent<TEventArgs> : DynamicObject
    {
        /// <summary>
        /// Not readonly, because each += or -= replaces it with the proxy the operator returns.
        /// </summary>
        private EventProxy<TEventArgs> _eventProxy;

        private readonly ILogger _logger;

        public DynamicEvent(EventProxy<TEventArgs> eventProxy, ILogger logger)
        {
            _eventProxy = eventProxy;
            _logger = logger;
        }

        public override bool TryBinaryOperation(BinaryOperationBinder binder, object arg, out object? result)
        {
            switch (binder.Operation)
            {
                case ExpressionType.AddAssign:
                    // The cast is direct, so an argument that is not an EventHandler<TEventArgs>
                    // throws InvalidCastException here before the proxy changes. A plain Action or
                    // a handler for another args type are examples.
                    _eventProxy += (EventHandler<TEventArgs>)arg;
                    break;
                case ExpressionType.SubtractAssign:
                    _eventProxy -= (EventHandler<TEventArgs>)arg;
                    break;
                default:
                    // Plain + or -, and any other operator, is refused.
                    throw new VmbNETException(_logger, "Only add assign (+=) and subtraction assign (-=) operations can be used on events.");
            }
            // Returning the updated proxy makes it the value of the += or -= expression, which a
            // dynamic compound assignment then stores in its target.
            result = _eventProxy;
            return true;
        }



        /// <summary>
        /// This and every override below reject any use of the event other than += and -=.
        /// </summary>
        public override bool TryInvokeMember(InvokeMemberBinder binder, object?[]? args, out object? result)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicEvent<TEventArgs>)}.{nameof(TryInvokeMember)}()] of an event.");
        }

        public override bool TryConvert(ConvertBinder binder, out object? result)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicEvent<TEventArgs>)}.{nameof(TryConvert)}()] of an event.");
        }

        public override bool TrySetMember(SetMemberBinder binder, object? value)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicEvent<TEventArgs>)}.{nameof(TrySetMember)}()] of an event.");
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicEvent<TEventArgs>)}.{nameof(TryGetMember)}()] of an event.");
        }

        /// <summary>
        /// Equals and GetHashCode throw too, so instances cannot be compared with object equality
        /// or put in hash-based collections.
        /// </summary>
        public override bool Equals(object obj)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicEvent<TEventArgs>)}.{nameof(Equals)}()] of an event.");
        }

        public override int GetHashCode()
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicEvent<TEventArgs>)}.{nameof(GetHashCode)}()] of an event.");
        }

        public override bool TryCreateInstance(CreateInstanceBinder binder, object?[]? args, out object? result)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicEvent<TEventArgs>)}.{nameof(TryCreateInstance)}()] of an event.");
        }

        public override bool TryDeleteIndex(DeleteIndexBinder binder, object?[] indexes)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicEvent<TEventArgs>)}.{nameof(TryDeleteIndex)}()] of an event.");
        }
        public override bool TryDeleteMember(DeleteMemberBinder binder)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicEvent<TEventArgs>)}.{nameof(TryDeleteMember)}()] of an event.");
        }

        public override bool TryGetIndex(GetIndexBinder binder, object?[]? indexes, out object? result)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicEvent<TEventArgs>)}.{nameof(TryGetIndex)}()] of an event.");
        }

        public override bool TryInvoke(InvokeBinder binder, object?[]? args, out object? result)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicEvent<TEventArgs>)}.{nameof(TryInvoke)}()] of an event.");
        }
        
        public override bool TrySetIndex(SetIndexBinder binder, object?[]? indexes, object? value)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicEvent<TEventArgs>)}.{nameof(TrySetIndex)}()] of an event.");
        }

        /// <summary>
        /// Unary operators are refused as well, so an event cannot be used as a condition.
        /// </summary>
        public override bool TryUnaryOperation(UnaryOperationBinder binder, out object? result)
        {
            throw new VmbNETException(_logger, $"Invalid use [{nameof(DynamicEvent<TEventArgs>)}.{nameof(TryUnaryOperation)}()] of an event.");
        }
    }
}
