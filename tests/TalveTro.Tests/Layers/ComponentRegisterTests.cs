/*
 * Checks the ComponentRegister container: singleton versus per-resolve registrations, and building
 * an unregistered concrete class through its constructor with the most parameters, with each
 * argument resolved from the registrations.
 */
using System;
using TalveTro.Infrastructure;
using Xunit;

namespace TalveTro.Tests.Layers;

public class ComponentRegisterTests
{
    public interface IClock { }
    public class Clock : IClock { }
    public class Ticket { }
    public class Desk
    {
        public Desk(IClock clock, Ticket ticket) { Clock = clock; Ticket = ticket; }
        /// <summary>
        /// This parameterless constructor lets the test show that the fuller constructor is chosen
        /// over it.
        /// </summary>
        public Desk() { }
        public IClock Clock { get; }
        public Ticket Ticket { get; }
    }
    public interface INeverRegistered { }

    /// <summary>
    /// The registrations are static and process-wide, so they are made once here, before any test
    /// in the class runs.
    /// </summary>
    static ComponentRegisterTests()
    {
        ComponentRegister.RegisterTypeSingleton<IClock, Clock>();
        ComponentRegister.RegisterType<Ticket, Ticket>();
    }

    [Fact]
    public void Singleton_IsShared_Transient_IsNew()
    {
        Assert.Same(ComponentRegister.Resolve<IClock>(), ComponentRegister.Resolve<IClock>());
        Assert.NotSame(ComponentRegister.Resolve<Ticket>(), ComponentRegister.Resolve<Ticket>());
    }

    [Fact]
    public void UnregisteredConcreteType_IsBuiltThroughItsFullestConstructor()
    {
        var desk = (Desk)ComponentRegister.Resolve(typeof(Desk), null);

        Assert.Same(ComponentRegister.Resolve<IClock>(), desk.Clock);
        Assert.NotNull(desk.Ticket);
        // An interface with no registration cannot be built, so resolving it throws.
        Assert.Throws<InvalidOperationException>(() => ComponentRegister.Resolve<INeverRegistered>());
    }
}
