// Stand-in for Microsoft.Practices.Unity and Microsoft.Practices.Unity.Configuration, which no
// package served here holds: the members that the project calls, handing the container's work on
// to the served Unity package (namespace Unity). The configuration section reads
// <unity><container name="..."><register type="..." mapTo="..."/></container></unity>.
using System;
using System.Configuration;

namespace Microsoft.Practices.Unity
{
    public interface IUnityContainer
    {
        IUnityContainer RegisterType(Type from, Type to);
        T Resolve<T>();
    }

    public class UnityContainer : IUnityContainer
    {
        private readonly global::Unity.IUnityContainer container = new global::Unity.UnityContainer();

        public IUnityContainer RegisterType(Type from, Type to)
        {
            container.RegisterType(from, to, null, null);
            return this;
        }

        public T Resolve<T>()
        {
            return (T)container.Resolve(typeof(T), null);
        }
    }
}

namespace Microsoft.Practices.Unity.Configuration
{
    /// <summary>
    /// Only container and register elements are read; Unity's section also takes aliases,
    /// namespaces, lifetimes and injection settings, which here fail as unrecognized elements.
    /// </summary>
    public class UnityConfigurationSection : ConfigurationSection
    {
        [ConfigurationProperty("", IsDefaultCollection = true)]
        public ContainerElementCollection Containers
        {
            get { return (ContainerElementCollection)base[""]; }
        }
    }

    [ConfigurationCollection(typeof(ContainerElement), AddItemName = "container", CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class ContainerElementCollection : ConfigurationElementCollection
    {
        protected override string ElementName
        {
            get { return "container"; }
        }

        public override ConfigurationElementCollectionType CollectionType
        {
            get { return ConfigurationElementCollectionType.BasicMap; }
        }

        public new ContainerElement this[string name]
        {
            get { return (ContainerElement)BaseGet(name); }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new ContainerElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ContainerElement)element).Name;
        }
    }

    public class ContainerElement : ConfigurationElement
    {
        [ConfigurationProperty("name", IsKey = true, IsRequired = true)]
        public string Name
        {
            get { return (string)this["name"]; }
        }

        [ConfigurationProperty("", IsDefaultCollection = true)]
        public RegisterElementCollection Registrations
        {
            get { return (RegisterElementCollection)base[""]; }
        }

        public void Configure(IUnityContainer container)
        {
            foreach (RegisterElement registration in Registrations)
            {
                // Names go straight to Type.GetType and must load, so outside the calling assembly
                // and mscorlib they must be assembly-qualified; Unity also resolves aliases and
                // the section's namespaces.
                container.RegisterType(Type.GetType(registration.TypeName, true), Type.GetType(registration.MapTo, true));
            }
        }
    }

    [ConfigurationCollection(typeof(RegisterElement), AddItemName = "register", CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class RegisterElementCollection : ConfigurationElementCollection
    {
        protected override string ElementName
        {
            get { return "register"; }
        }

        public override ConfigurationElementCollectionType CollectionType
        {
            get { return ConfigurationElementCollectionType.BasicMap; }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new RegisterElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((RegisterElement)element).TypeName;
        }
    }

    public class RegisterElement : ConfigurationElement
    {
        [ConfigurationProperty("type", IsKey = true, IsRequired = true)]
        public string TypeName
        {
            get { return (string)this["type"]; }
        }

        [ConfigurationProperty("mapTo", IsRequired = true)]
        public string MapTo
        {
            get { return (string)this["mapTo"]; }
        }
    }
}
