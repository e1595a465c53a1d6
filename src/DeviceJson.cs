// DeviceScanner's JSON names, bound to System.Text.Json.
global using DeviceJsonDocument = System.Text.Json.JsonDocument;
global using DeviceJsonElement = System.Text.Json.JsonElement;
global using DeviceJsonValueKind = System.Text.Json.JsonValueKind;
global using DeviceJsonSerializer = System.Text.Json.JsonSerializer;
