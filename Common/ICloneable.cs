namespace Com.ZalnoVel
{
    /// <summary>
    /// Root class of the database models: Database.ParseColumns walks BaseType up to this type.
    /// A class (not System.ICloneable) in an enclosing namespace, so it takes precedence over
    /// the one that `using System;` brings.
    /// </summary>
    public abstract class ICloneable
    {
        /// <summary>A new object of the same runtime type (shallow copy).</summary>
        public virtual object Clone()
        {
            return MemberwiseClone();
        }
    }
}
