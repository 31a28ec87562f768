// Stand-in for MonoMod.RuntimeDetour, which no registry serves: hooks on void instance methods,
// detoured through Lib.Harmony. The newest hook runs first, called with an orig delegate that runs
// the next older hook or else the method as written, then the instance and the arguments.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
	public class Hook
	{
		private readonly MethodBase from;

		private readonly Delegate to;

		public Hook(MethodBase from, Delegate to)
		{
			this.from = from;
			this.to = to;
		}

		public void Apply()
		{
			HookGen.HookEndpointManager.Add(from, to);
		}
	}
}

namespace MonoMod.RuntimeDetour.HookGen
{
	public static class HookEndpointManager
	{
		private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen");

		private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

		// The method that orig is about to run as written, so that its detour lets it through once.
		[ThreadStatic]
		private static MethodBase runningAsWritten;

		public static void Add(MethodBase method, Delegate hook)
		{
			if (!hooks.ContainsKey(method))
			{
				hooks[method] = new List<Delegate>();
				harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic)));
			}
			hooks[method].Add(hook);
		}

		public static void Remove(MethodBase method, Delegate hook)
		{
			hooks[method].Remove(hook);
		}

		private static bool Prefix(object __instance, object[] __args, MethodBase __originalMethod)
		{
			if (runningAsWritten == __originalMethod)
			{
				runningAsWritten = null;
				return true;
			}
			Run(__originalMethod, hooks[__originalMethod].Count - 1, __instance, __args);
			return false;
		}

		private static void Run(MethodBase method, int index, object instance, object[] args)
		{
			if (index < 0)
			{
				runningAsWritten = method;
				method.Invoke(instance, args);
				return;
			}
			Delegate hook = hooks[method][index];
			Type origType = hook.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
			ParameterExpression[] parameters = origType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
			Action<object[]> next = origArgs => Run(method, index - 1, origArgs[0], origArgs.Skip(1).ToArray());
			Delegate orig = Expression.Lambda(origType, Expression.Invoke(Expression.Constant(next), Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object))))), parameters).Compile();
			hook.DynamicInvoke(new[] { orig, instance }.Concat(args).ToArray());
		}
	}
}
