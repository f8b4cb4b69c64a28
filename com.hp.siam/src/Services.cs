namespace com.hp.siam.core
{
    /// <summary>
    /// Base of the provider classes. The providers assign ID and override only its getter.
    /// </summary>
    public abstract class SW_ManagedServiceBase
    {
        public virtual string ID { get; set; }
        public abstract string Description { get; }
        public abstract string Publisher { get; }
    }
}

namespace com.hp.siam.contracts
{
    public interface IzGenericSingletonServiceContract
    {
    }

    public interface IzGenericInstanceServiceContract
    {
    }
}
