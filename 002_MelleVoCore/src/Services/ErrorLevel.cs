/*
 * Four error severities, valued 0 to 3 from Info to Critical.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelleVo.Core.Services;

public enum ErrorLevel { Info, Warning, Error, Critical }
