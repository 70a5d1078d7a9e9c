using BrineZo.Domain.Entities;

namespace BrineZo.Domain.Engines;

/// <summary>Resolves system-account tags to account ids without name lookups.</summary>
public interface ISystemAccountResolver
{
    /// <summary>Account id for the given system tag.</summary>
    long Resolve(string systemTag);
}
