namespace Scribe.Common.Models.AssemblyAi.Responses;
