// Stand-in for Autofac.WebApi2 (Autofac.Integration.WebApi): controllers per request scope, the dependency resolver, filter property injection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dependencies;
using System.Web.Http.Filters;
using Autofac.Core.Lifetime;

namespace Autofac.Integration.WebApi
{
    public static class RegistrationExtensions
    {
        public static void RegisterApiControllers(this ContainerBuilder builder, params Assembly[] controllerAssemblies)
        {
            builder.RegisterAssemblyTypes(controllerAssemblies)
                .Where(t => typeof(IHttpController).IsAssignableFrom(t) && t.Name.EndsWith("Controller", StringComparison.Ordinal))
                .InstancePerRequest();
        }

        public static void RegisterWebApiFilterProvider(this ContainerBuilder builder, HttpConfiguration configuration)
        {
            configuration.Services.RemoveAll(typeof(IFilterProvider), p => p is ActionDescriptorFilterProvider);
            var provider = new AutofacWebApiFilterProvider();
            configuration.Services.Add(typeof(IFilterProvider), provider);
            builder.RegisterBuildCallback(container => provider.Scope = container);
        }
    }

    internal class AutofacWebApiFilterProvider : ActionDescriptorFilterProvider, IFilterProvider
    {
        public ILifetimeScope Scope { get; set; }

        /// <summary>
        /// Only injects properties into the filters Web API already found; unlike Autofac, this
        /// stub never adds filters registered in the container, such as IAutofacActionFilter.
        /// </summary>
        IEnumerable<FilterInfo> IFilterProvider.GetFilters(HttpConfiguration configuration, HttpActionDescriptor actionDescriptor)
        {
            var filters = GetFilters(configuration, actionDescriptor).ToList();
            filters.ForEach(f => Scope?.InjectUnsetProperties(f.Instance));
            return filters;
        }
    }

    public class AutofacWebApiDependencyResolver : IDependencyResolver
    {
        private readonly ILifetimeScope _scope;

        public AutofacWebApiDependencyResolver(ILifetimeScope scope)
        {
            _scope = scope;
        }

        public object GetService(Type serviceType) => _scope.ResolveOptional(serviceType);

        public IEnumerable<object> GetServices(Type serviceType) =>
            (IEnumerable<object>)_scope.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType));

        public IDependencyScope BeginScope() =>
            new AutofacWebApiDependencyResolver(_scope.BeginLifetimeScope(MatchingScopeLifetimeTags.RequestLifetimeScopeTag));

        public void Dispose() => _scope.Dispose();
    }
}
