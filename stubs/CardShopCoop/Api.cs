// Stand-in for the co-op mod CardShopCoop (its Api namespace), which cannot be had here: a small
// working replacement with the members this plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using CardShopCoop.Net;
using HarmonyLib;
using UnityEngine;

namespace CardShopCoop.Api
{
    public abstract class CoopBehaviour : MonoBehaviour
    {
        public CoopContext Context { get; internal set; }

        /// <summary>
        /// Patches the method with a Harmony instance named after this behaviour's type. False, with a
        /// warning, when the method is not found or patching throws; a method this owner has already
        /// patched counts as patched.
        /// </summary>
        protected bool TryPatch(Type type, string method, HarmonyMethod prefix, HarmonyMethod postfix, params Type[] parameters)
        {
            string owner = GetType().FullName;
            MethodInfo original = type == null ? null : type.GetMethod(method, BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, parameters, null);
            if (original == null)
            {
                CoopLog.Warn(owner + " could not patch " + method + ": the method was not found.");
                return false;
            }

            try
            {
                Patches patches = Harmony.GetPatchInfo(original);
                if (patches == null || !patches.Owners.Contains(owner))
                {
                    new Harmony(owner).Patch(original, prefix, postfix);
                }

                return true;
            }
            catch (Exception ex)
            {
                CoopLog.Warn(owner + " could not patch " + method + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates every behaviour of the assembly that carries the attribute, on the context, and
        /// enables it.
        /// </summary>
        internal static List<CoopBehaviour> CreateAll(Assembly assembly, Type attribute, CoopContext context)
        {
            List<CoopBehaviour> behaviours = new List<CoopBehaviour>();
            foreach (Type type in assembly.GetTypes())
            {
                if (type.IsDefined(attribute, false))
                {
                    CoopBehaviour behaviour = (CoopBehaviour)Activator.CreateInstance(type, true);
                    behaviour.Context = context;
                    behaviour.SendMessage("OnEnable");
                    behaviours.Add(behaviour);
                }
            }

            return behaviours;
        }
    }

    /// <summary>
    /// One side's view of the co-op session.
    /// </summary>
    public sealed class CoopContext
    {
        public bool InGame { get; internal set; }

        /// <summary>The connection to the host; null when there is none.</summary>
        public CoopConnection Host { get; internal set; }

        /// <summary>
        /// Sends the request, waits for the host's answer and hands it to the request's OnMerge
        /// before it returns. A lost connection sets Host to null and throws.
        /// </summary>
        public void Send(ActionMessage message)
        {
            CoopConnection host = Host;
            if (host == null)
            {
                throw new InvalidOperationException("Not connected to the host.");
            }

            ActionResponseMessage response;
            try
            {
                response = host.Request(message);
            }
            catch (IOException)
            {
                Host = null;
                host.Dispose();
                throw;
            }

            message.OnMerge(response);
        }
    }

    public static class CoopLog
    {
        public static void Info(string text)
        {
            Console.WriteLine("[Info   : CardShopCoop] " + text);
        }

        public static void Warn(string text)
        {
            Console.WriteLine("[Warning: CardShopCoop] " + text);
        }
    }

    public abstract class ActionMessage
    {
        /// <summary>Runs on the sender when the host's answer arrives.</summary>
        public virtual void OnMerge(ActionResponseMessage response)
        {
        }
    }

    [NetworkMessage]
    public class ActionResponseMessage
    {
        public bool Rejected;
    }
}
