namespace IptvWpf.Services;
public sealed class ConfigService { public ConfigService(IAppLogger l){} }
