/*
 * Returns every module after refreshing the cache, or one module by its id.
 */
using System.Collections.Generic;

namespace VmbNET.Internal;

internal interface IModuleCacheProvider<out TModule>
{
    public IReadOnlyList<TModule> GetAllModulesFromUpdatedCache();
    public TModule GetModuleFromMaybeUpdatedCache(string moduleId);
}
