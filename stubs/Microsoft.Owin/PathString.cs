// Stand-in for the Microsoft.Owin package (not served here): only what this project calls.
using System;

namespace Microsoft.Owin
{
    public struct PathString : IEquatable<PathString>
    {
        public PathString(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public bool HasValue => !string.IsNullOrEmpty(Value);

        public bool Equals(PathString other) => string.Equals(Value ?? string.Empty, other.Value ?? string.Empty, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => obj is PathString other && Equals(other);

        public override int GetHashCode() => (Value ?? string.Empty).ToUpperInvariant().GetHashCode();

        public override string ToString() => Value ?? string.Empty;

        public static bool operator ==(PathString left, PathString right) => left.Equals(right);

        public static bool operator !=(PathString left, PathString right) => !left.Equals(right);

        public static PathString operator +(PathString left, PathString right) => new PathString(left.Value + right.Value);
    }

    public struct HostString
    {
        public HostString(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString() => Value ?? string.Empty;
    }
}
