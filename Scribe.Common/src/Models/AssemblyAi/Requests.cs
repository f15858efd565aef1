namespace Scribe.Common.Models.AssemblyAi;
