using Avalonia;
using Avalonia.Collections;

namespace Scribe.Avalonia.Desktop.Behaviors;

/// <summary>
/// Something attached to an object to add to what it does.
/// </summary>
public abstract class Behavior : AvaloniaObject
{
    public AvaloniaObject? AssociatedObject { get; private set; }

    public void Attach(AvaloniaObject associatedObject)
    {
        AssociatedObject = associatedObject;
        OnAttached();
    }

    public void Detach()
    {
        OnDetaching();
        AssociatedObject = null;
    }

    protected abstract void OnAttached();

    protected abstract void OnDetaching();
}

/// <summary>
/// The behaviors of one object: each is attached to it as it is added and detached as it is
/// removed.
/// </summary>
public class BehaviorCollection : AvaloniaList<Behavior>
{
    public BehaviorCollection(AvaloniaObject associatedObject)
    {
        ResetBehavior = ResetBehavior.Remove;
        this.ForEachItem(i => i.Attach(associatedObject), i => i.Detach(), () => { });
    }
}

/// <summary>
/// Holds the behaviors attached to an object.
/// </summary>
public static class Interaction
{
    public static readonly AttachedProperty<BehaviorCollection?> BehaviorsProperty =
        AvaloniaProperty.RegisterAttached<AvaloniaObject, BehaviorCollection?>("Behaviors", typeof(Interaction));

    public static BehaviorCollection GetBehaviors(AvaloniaObject associatedObject)
    {
        var behaviors = associatedObject.GetValue(BehaviorsProperty);

        if (behaviors == null)
        {
            behaviors = new BehaviorCollection(associatedObject);
            associatedObject.SetValue(BehaviorsProperty, behaviors);
        }

        return behaviors;
    }
}
