namespace IndoorPositioningSystem {
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Runtime.Serialization;

    using Racelogic.Utilities;

    /// <summary>
    /// Base of the site's model objects: an identifier and change tracking through SetProperty.
    /// </summary>
    [DataContract]
    public abstract class BaseClass : BasePropertyChanged {
        #pragma warning disable SA1401   // field should be private
        protected bool hasChanged;

        private uint identifier;

        [DataMember]
        public virtual uint Identifier {
            get { return this.identifier; }
            set { this.SetProperty(ref this.identifier, value, ref this.hasChanged); }
        }
        public virtual bool HasChanged {
            get => this.hasChanged;
            protected internal set => this.hasChanged = value;
        }
        public virtual void ClearHasChanged() => this.HasChanged = false;

        /// <summary>
        /// Stores a new value, marks the owner as changed and raises PropertyChanged; an equal
        /// value changes nothing. Returns whether the value changed.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, ref bool changed, [CallerMemberName] string propertyName = null) {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            changed = true;
            this.RaisePropertyChanged(propertyName);
            return true;
        }
    }
}
