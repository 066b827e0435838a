using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CommonTask.future.punish
{
    public enum PunishType
    {
        PddHtml,
        H5Api
    }

    /// <summary>
    /// A task that backs off while one of its punish types is held.
    /// </summary>
    public interface IPunish
    {
        List<PunishType> GetPunishTypes();
    }

    public static class PunishController
    {
        /// <summary>How long one punishment holds its type.</summary>
        public const int PunishSeconds = 300;

        private static readonly ConcurrentDictionary<PunishType, DateTime> heldUntil = new ConcurrentDictionary<PunishType, DateTime>();

        public static void Punish(PunishType type)
        {
            heldUntil[type] = DateTime.Now.AddSeconds(PunishSeconds);
        }

        /// <summary>True while any punish type of the task is held.</summary>
        public static bool IsPunished(object task)
        {
            return (task as IPunish)?.GetPunishTypes().Any(t => heldUntil.TryGetValue(t, out var until) && until > DateTime.Now) ?? false;
        }
    }
}
