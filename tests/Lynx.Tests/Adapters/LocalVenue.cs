// The venue stand-ins' plumbing is the exchange stand-in's (stubs/LynxExchange); the tests name it as before.
global using LocalVenue = Lynx.Stubs.LocalVenue;
global using VenueRequest = Lynx.Stubs.VenueRequest;
using Xunit;

namespace Lynx.Tests.Adapters;

[CollectionDefinition("Venue", DisableParallelization = true)]
public sealed class VenueCollection { }
