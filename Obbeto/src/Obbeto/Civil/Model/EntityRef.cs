/*
 * Describes one surface or network picked from the drawing: its handle, its display name and an
 * Enabled flag that raises change notifications. Equality and hashing look only at the handle.
 */
using Obbeto.Civil.Infrastructure;

namespace Obbeto.Civil.Model
{
    /// <summary>Поверхность или сеть, выбираемая из чертежа.</summary>
    public sealed class EntityRef : ObservableObject
    {
        private bool _enabled = true;

        public string Handle { get; set; }
        public string Name { get; set; }

        public bool Enabled
        {
            get => _enabled;
            set => Set(ref _enabled, value);
        }

        public override string ToString() => Name;

        /// <summary>
        /// Two refs with the same handle are equal even if their names differ, so sets and lookups
        /// treat a renamed entity as the same one.
        /// </summary>
        public override bool Equals(object obj) => obj is EntityRef other && other.Handle == Handle;
        /// <summary>
        /// A null handle hashes to 0, which matches Equals: two refs that both have a null handle
        /// compare equal.
        /// </summary>
        public override int GetHashCode() => Handle?.GetHashCode() ?? 0;
    }
}
