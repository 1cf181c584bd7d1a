// Stand-in for the package Microsoft.Xaml.Behaviors.Wpf (not served here): Behavior<T> with
// AssociatedObject, OnAttached and OnDetaching, and Interaction.GetBehaviors, which the files call.
using System.Collections.ObjectModel;
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    public abstract class Behavior : DependencyObject
    {
        public DependencyObject AssociatedObject { get; private set; }

        /// <summary>
        /// The library throws InvalidOperationException when a behavior already attached elsewhere,
        /// or a target not of type T, is attached. This stub accepts any target, and a wrong type
        /// fails only when AssociatedObject casts it.
        /// </summary>
        internal void Attach(DependencyObject target)
        {
            AssociatedObject = target;
            OnAttached();
        }

        internal void Detach()
        {
            OnDetaching();
            AssociatedObject = null;
        }

        protected virtual void OnAttached() { }

        protected virtual void OnDetaching() { }
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        public new T AssociatedObject => (T)base.AssociatedObject;
    }

    /// <summary>The behaviors of one object: adding attaches a behavior, removing detaches it.</summary>
    public class BehaviorCollection : Collection<Behavior>
    {
        readonly DependencyObject owner;

        internal BehaviorCollection(DependencyObject owner) => this.owner = owner;

        protected override void InsertItem(int index, Behavior item)
        {
            base.InsertItem(index, item);
            item.Attach(owner);
        }

        protected override void RemoveItem(int index)
        {
            this[index].Detach();
            base.RemoveItem(index);
        }

        protected override void SetItem(int index, Behavior item)
        {
            this[index].Detach();
            base.SetItem(index, item);
            item.Attach(owner);
        }

        protected override void ClearItems()
        {
            foreach (var item in this) item.Detach();
            base.ClearItems();
        }
    }

    public static class Interaction
    {
        static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached(
            "ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction));

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            if (obj.GetValue(BehaviorsProperty) is BehaviorCollection behaviors) return behaviors;
            behaviors = new BehaviorCollection(obj);
            obj.SetValue(BehaviorsProperty, behaviors);
            return behaviors;
        }
    }
}
