// Test stand-in for Windows authentication, which this machine lacks: it gives every incoming
// message a security context whose claim set holds a WindowsDomainQualifiedName/UserName claim.
namespace MinoTia.Tracing.Tests
{
    using System.Collections.ObjectModel;
    using System.IdentityModel.Claims;
    using System.IdentityModel.Policy;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;
    using System.ServiceModel.Security;

    /// <summary>
    /// Serves as the endpoint behavior, as the dispatch-side message inspector it registers, and as
    /// the authorization policy that inspector puts into each request's security context.
    /// </summary>
    internal class WindowsClaimBehavior : IEndpointBehavior, IDispatchMessageInspector, IAuthorizationPolicy
    {
        private readonly ClaimSet claims;

        public WindowsClaimBehavior(string userName)
        {
            // A single claim with PossessProperty rights carries the user name.
            claims = new DefaultClaimSet(new Claim("urn:test/WindowsDomainQualifiedName/UserName", userName, Rights.PossessProperty));
        }

        public string Id => "WindowsClaim";

        public ClaimSet Issuer => ClaimSet.System;

        /// <summary>
        /// Adds the claim set with this policy as its source; returning true means evaluation is
        /// finished and need not run again.
        /// </summary>
        public bool Evaluate(EvaluationContext evaluationContext, ref object state)
        {
            evaluationContext.AddClaimSet(this, claims);
            return true;
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            var policies = new ReadOnlyCollection<IAuthorizationPolicy>(new IAuthorizationPolicy[] { this });
            // Replaces the request's security property, so the operation's ServiceSecurityContext
            // is built from this one policy; null is returned because BeforeSendReply uses no
            // correlation state.
            request.Properties.Security = new SecurityMessageProperty { ServiceSecurityContext = new ServiceSecurityContext(policies) };
            return null;
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            // The inspector is added only on the service side; the client-side and validation
            // methods do nothing.
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
        }

        public void BeforeSendReply(ref Message reply, object correlationState) { }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }

        public void Validate(ServiceEndpoint endpoint) { }
    }
}
