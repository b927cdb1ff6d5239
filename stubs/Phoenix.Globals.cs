// A stand-in for the host (the cash-desk program that loads the module): its money and quantity units,
// its log and its service container.
using System;

namespace Phoenix.Globals.Units
{
    /// <summary>
    /// A sum of money over a decimal.
    /// </summary>
    public struct Money
    {
        public Money(decimal value)
        {
            this.Value = value;
        }
        public decimal Value { get; }
        public static Money operator +(Money a, Money b) { return new Money(a.Value + b.Value); }
        public static Money operator -(Money a, Money b) { return new Money(a.Value - b.Value); }
        public static Money operator *(Money a, Quantity b) { return new Money(a.Value * b.Value); }
        public static Money operator /(Money a, Quantity b) { return new Money(a.Value / b.Value); }
        public static bool operator ==(Money a, Money b) { return a.Value == b.Value; }
        public static bool operator !=(Money a, Money b) { return a.Value != b.Value; }
        public static bool operator <(Money a, Money b) { return a.Value < b.Value; }
        public static bool operator >(Money a, Money b) { return a.Value > b.Value; }
        public static bool operator <=(Money a, Money b) { return a.Value <= b.Value; }
        public static bool operator >=(Money a, Money b) { return a.Value >= b.Value; }
        public override bool Equals(object obj) { return obj is Money other && other.Value == this.Value; }
        public override int GetHashCode() { return this.Value.GetHashCode(); }
        public override string ToString() { return this.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// A quantity of goods over a decimal; an int or a decimal converts to it.
    /// </summary>
    public struct Quantity
    {
        public Quantity(decimal value)
        {
            this.Value = value;
        }
        public decimal Value { get; }
        public static implicit operator Quantity(decimal value) { return new Quantity(value); }
        public static bool operator ==(Quantity a, Quantity b) { return a.Value == b.Value; }
        public static bool operator !=(Quantity a, Quantity b) { return a.Value != b.Value; }
        public override bool Equals(object obj) { return obj is Quantity other && other.Value == this.Value; }
        public override int GetHashCode() { return this.Value.GetHashCode(); }
        public override string ToString() { return this.Value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
    }
}

namespace Phoenix.Globals
{
    public static class Log
    {
        /// <summary>
        /// Writes the exception's message and the sender's type to standard error.
        /// </summary>
        public static void Write(Exception exception, object sender)
        {
            Console.Error.WriteLine("{0}: {1}", sender == null ? "(no sender)" : sender.GetType().FullName, exception.Message);
        }
    }

    /// <summary>
    /// The services the host hands to a discount module, one per type.
    /// </summary>
    public class ServiceContainer
    {
        private readonly System.Collections.Generic.Dictionary<Type, object> services = new System.Collections.Generic.Dictionary<Type, object>();
        public void Add<T>(T service)
        {
            this.services[typeof(T)] = service;
        }
        public bool Contains<T>()
        {
            return this.services.ContainsKey(typeof(T));
        }
        public T GetService<T>()
        {
            return (T)this.services[typeof(T)];
        }
    }
}
