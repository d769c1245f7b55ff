// Stand-in for the Rhino host (RhinoCommon), not the real library: command-line input.
using Rhino.Commands;

namespace Rhino.Input
{
    public static class RhinoGet
    {
        public static Result GetInteger(string prompt, bool acceptNothing, ref int value, int min, int max)
        {
            while (true)
            {
                var answer = RhinoApp.Answer($"{prompt} <{value}>", false);
                if (answer is null) return Result.Cancel;
                if (answer.Length == 0) return Result.Success;
                if (int.TryParse(answer, out var number) && number >= min && number <= max)
                {
                    value = number;
                    return Result.Success;
                }
                RhinoApp.WriteLine($"Type a whole number from {min} to {max}.");
            }
        }
    }
}

namespace Rhino.Input.Custom
{
    /// <summary>
    /// Only four members, numbered from zero here; RhinoCommon's enum has more members with other
    /// numbers, so don't rely on the integer values.
    /// </summary>
    public enum GetResult { Cancel, Nothing, Option, String }

    public class OptionInteger(int defaultValue, int min, int max)
    {
        public int CurrentValue { get; private set; } = defaultValue;

        internal bool Set(string text)
        {
            if (!int.TryParse(text, out var value) || value < min || value > max) return false;
            CurrentValue = value;
            return true;
        }
    }

    public class GetString
    {
        private string _prompt = "", _default = "";
        private bool _acceptNothing;
        private string? _result;
        private readonly Dictionary<string, OptionInteger> _options = new(StringComparer.OrdinalIgnoreCase);

        public void SetCommandPrompt(string prompt) => _prompt = prompt;
        public void SetDefaultString(string defaultValue) => _default = defaultValue;
        public void AcceptNothing(bool enable) => _acceptNothing = enable;
        public void AddOptionInteger(string optionName, ref OptionInteger option) => _options[optionName] = option;
        public GetResult GetLiteralString() => Get(true);
        public GetResult Get() => Get(false);
        public string StringResult() => _result ?? "";

        private GetResult Get(bool literal)
        {
            var options = string.Concat(_options.Select(o => $" {o.Key}={o.Value.CurrentValue}"));
            var answer = RhinoApp.Answer(_prompt + (options.Length > 0 ? $" ({options} )" : "") + (_default.Length > 0 ? $" <{_default}>" : ""), literal);
            if (answer is null) return GetResult.Cancel;
            if (answer.Length == 0)
            {
                if (_default.Length > 0) { _result = _default; return GetResult.String; }
                return _acceptNothing ? GetResult.Nothing : GetResult.Cancel;
            }
            var parts = answer.Split('=', 2);
            // Option names must be typed in full, ignoring case; Rhino also accepts an abbreviated
            // option name.
            if (_options.TryGetValue(parts[0].Trim(), out var option))
            {
                var value = parts.Length > 1 ? parts[1] : RhinoApp.Answer(parts[0].Trim() + $" <{option.CurrentValue}>", false);
                if (value is not null && value.Length > 0 && !option.Set(value.Trim())) RhinoApp.WriteLine("That value isn't allowed.");
                return GetResult.Option;
            }
            _result = answer;
            return GetResult.String;
        }
    }
}
