// Stand-in for the co-op mod CardShopCoop (its Attributes namespace), which cannot be had here:
// the marks that the session reads to create behaviours and dispatch requests.
using System;

namespace CardShopCoop.Attributes
{
    /// <summary>Created by the session on a client.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ClientBehaviourAttribute : Attribute
    {
    }

    /// <summary>Created by the session on the host.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServerBehaviourAttribute : Attribute
    {
    }

    /// <summary>
    /// A host method (CoopMessageContext, request) returning an ActionOutcome; it answers the
    /// requests whose type is its second parameter's.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MessageHandlerAttribute : Attribute
    {
    }
}
