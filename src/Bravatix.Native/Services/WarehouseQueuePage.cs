/*
 * Carries a list of logistics sale items plus two boolean module flags.
 */
using System.Collections.Generic;
using Bravatix.Native.Models;

namespace Bravatix.Native.Services
{
    public sealed record WarehouseQueuePage(
        List<LogisticsSaleItem> Items,
        bool ModuleEnabled,
        bool CanToggle);
}
