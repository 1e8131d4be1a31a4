// Stand-in for the Meridian server API's AMOm interop layer: the session and the underlying objects
// that the server classes hand out, with only the members that DataExtractor calls.
using System;
using BlueCieloECM.InnoCielo.Meridian.Server;

namespace BlueCieloECM.InnoCielo.Interop.AMOm
{
    public interface IAMSession
    {
    }

    public interface IPersistAMObject
    {
        AMObject AMObject { get; }
    }

    public interface IAMExtendedObject
    {
        int IsLocked();
    }

    /// <summary>
    /// The object under a property set (locked or not) or a reference (effectivity dates; an unset
    /// end has zero ticks).
    /// </summary>
    public class AMObject : IAMExtendedObject
    {
        internal bool Locked;
        public DateTime EffectivityStartDate { get; internal set; }
        public DateTime EffectivityEndDate { get; internal set; }

        public int IsLocked() => Locked ? 1 : 0;
    }

    internal class PersistAMObject : IPersistAMObject
    {
        public AMObject AMObject { get; } = new AMObject();
    }

    internal class AMSession : IAMSession
    {
        internal readonly Vault Vault;

        internal AMSession(Vault vault)
        {
            Vault = vault;
        }
    }
}
