/*
 * Builds the XML payload for a Windows toast notification from settable properties. Callers fill
 * in the title, body lines, audio, input and actions, then call GetToastXmlString, which rebuilds
 * the whole document into _toast on each call and returns its text. Enum values become attribute
 * text by lowercasing their first letter. The method also copies a logo chosen by theme from the
 * application resources into the data folder when that file is missing, and points the toast at
 * that file. The small classes below hold the data for images, actions, inputs, selections and
 * sound.
 */
using EasyConnectManager.Utils;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Linq;

namespace EasyConnectManager.Data
{
    public class ToastData
    {
        /// <summary>
        /// Replaced with a new element on every GetToastXmlString call; only that method uses it.
        /// </summary>
        private XElement _toast;

        public string LaunchArgs { get; set; }

        public DurationOption Duration { get; set; }

        public ActivationTypeOption LaunchType { get; set; }

        public ScenarioOption Scenario { get; set; }

        public string TitleText { get; set; }

        public List<string> BodyStrings { get; set; }

        public List<ToastAction> Actions { get; set; }

        public ToastInput Input { get; set; }

        public ToastSound Audio { get; set; }

        /// <summary>
        /// The lists are created here so GetToastXmlString can iterate BodyStrings and Actions
        /// directly. LaunchType defaults to Background, while Duration and Scenario keep their
        /// enums' default values.
        /// </summary>
        public ToastData()
        {
            Initialize();

            LaunchType = ActivationTypeOption.Background;
        }

        private void Initialize()
        {
            BodyStrings = new List<string>();
            Actions = new List<ToastAction>();
        }

        public string GetToastXmlString(int currentTheme)
        {
            _toast = new XElement("toast");

            if (!string.IsNullOrEmpty(LaunchArgs))
            {
                _toast.Add(new XAttribute("launch", LaunchArgs));
            }

            // Duration is written only when it is Long; any other value leaves the attribute out.
            if (Duration == DurationOption.Long)
            {
                _toast.Add(new XAttribute("duration", FirstCharToLower(Duration.ToString())));
            }

            _toast.Add(new XAttribute("activationType", FirstCharToLower(LaunchType.ToString())));
            // Scenario is always written, even at its default value.
            _toast.Add(new XAttribute("scenario", FirstCharToLower(Scenario.ToString())));

            XElement visual = new XElement("visual");
            _toast.Add(visual);

            XElement binding = new XElement("binding");
            binding.Add(new XAttribute("template", "ToastGeneric"));
            visual.Add(binding);


            if (!string.IsNullOrEmpty(TitleText))
            {
                binding.Add(new XElement("text", TitleText));
            }

            // Each body string becomes its own text element after the title. Strings longer than
            // 100 characters are cut, so a 130-character line keeps only its characters 0–99.
            foreach (string bodyContent in BodyStrings)
            {
                string tempBodyString = bodyContent;
                if (tempBodyString.Length > 100)
                    tempBodyString = tempBodyString.Substring(0, 100);

                binding.Add(new XElement("text", tempBodyString));
            }

            string dataPath = Util.GetDataPath();
            string imageName;
            // Theme 0 selects the _b image, and any other value selects the _w image.
            if (currentTheme == 0)
                imageName = "QuavilorSettings_b.png";
            else
                imageName = "QuavilorSettings_w.png";

            // The logo is copied out of the application resources only when the file is absent, so
            // later calls reuse the copy. The path is built by plain concatenation, so it lands
            // inside the folder only if GetDataPath ends with a separator.
            if (File.Exists(dataPath + imageName) == false)
            {
                using (var resourceStream = Application.GetResourceStream(new System.Uri("/Assets/" + imageName, System.UriKind.Relative)).Stream)
                using (FileStream fileStream = new FileStream(dataPath + imageName, FileMode.Create, FileAccess.Write))
                {
                    resourceStream.CopyTo(fileStream);
                }
            }

            XElement settingsAppLogo = new XElement("image");
            // The logo always goes in the app-logo slot, written as appLogoOverride, with the file
            // path as its source.
            settingsAppLogo.Add(new XAttribute("placement", FirstCharToLower(ToastImage.PlacementOption.AppLogoOverride.ToString())));
            settingsAppLogo.Add(new XAttribute("src", dataPath + imageName));
            binding.Add(settingsAppLogo);


            // An audio element is added only when Audio is set. Its src attribute appears only
            // when non-empty, and loop and silent appear only when true.
            if (Audio != null)
            {
                XElement audio = new XElement("audio");
                if (!string.IsNullOrEmpty(Audio.Source))
                {
                    audio.Add(new XAttribute("src", Audio.Source));
                }

                if (Audio.IsLoop)
                {
                    audio.Add(new XAttribute("loop", "true"));
                }

                if (Audio.IsSilent)
                {
                    audio.Add(new XAttribute("silent", "true"));
                }

                _toast.Add(audio);
            }

            // The actions section, including any Input, is written only when at least one action
            // exists, so an Input without actions is left out of the XML.
            if (Actions.Count > 0)
            {
                XElement actions = new XElement("actions");
                _toast.Add(actions);

                if (Input != null)
                {
                    XElement input = new XElement("input");
                    input.Add(new XAttribute("id", Input.Id));
                    input.Add(new XAttribute("type", FirstCharToLower(Input.Type.ToString())));

                    if (!string.IsNullOrEmpty(Input.PlaceHolderContent))
                    {
                        input.Add(new XAttribute("placeHolderContent", Input.PlaceHolderContent));
                    }

                    if (!string.IsNullOrEmpty(Input.Title))
                    {
                        input.Add(new XAttribute("title", Input.Title));
                    }

                    if (!string.IsNullOrEmpty(Input.DefaultInput))
                    {
                        input.Add(new XAttribute("defaultInput", Input.DefaultInput));
                    }

                    // Selection entries are written only for Selection inputs; any selections on a
                    // Text input are ignored.
                    if (Input.Type == ToastInput.InputTypeOption.Selection)
                    {
                        foreach (ToastInputSelection selection in Input.Selections)
                        {
                            XElement selectionXml = new XElement("selection");
                            selectionXml.Add(new XAttribute("id", selection.Id));
                            selectionXml.Add(new XAttribute("content", selection.Content));

                            input.Add(selectionXml);
                        }
                    }

                    // The input is added before the buttons, so it comes first inside the actions
                    // element.
                    actions.Add(input);
                }

                foreach (ToastAction action in Actions)
                {
                    XElement actionXml = new XElement("action");
                    actionXml.Add(new XAttribute("content", action.Content));
                    actionXml.Add(new XAttribute("arguments", action.ActionArgs));
                    actionXml.Add(new XAttribute("activationType", FirstCharToLower(action.ActionType.ToString())));

                    if (!string.IsNullOrEmpty(action.ImageUri))
                    {
                        actionXml.Add(new XAttribute("imageUri", action.ImageUri));
                    }

                    if (!string.IsNullOrEmpty(action.HintInputId))
                    {
                        actionXml.Add(new XAttribute("hint-inputId", action.HintInputId));
                    }

                    actions.Add(actionXml);
                }
            }

            return _toast.ToString();
        }

        /// <summary>
        /// Replaces every occurrence of the first character with its lowercase form; for example,
        /// "Background" becomes "background". An empty string makes First throw.
        /// </summary>
        private string FirstCharToLower(string value)
        {
            return value.Replace(value.First(), char.ToLower(value.First()));
        }
    }

    /// <summary>
    /// Only the PlacementOption enum is used by GetToastXmlString; the Source, Placement and
    /// HintCrop properties are not read there.
    /// </summary>
    public class ToastImage
    {
        public enum HintCropOption
        {
            None,
            Circle
        }

        public enum PlacementOption
        {
            AppLogoOverride,
            Inline,
            Hero
        }

        public string Source { get; set; }

        public PlacementOption Placement { get; set; }

        public HintCropOption HintCrop { get; set; }
    }

    /// <summary>
    /// Content, ActionArgs and ActionType are written for each action; ImageUri and HintInputId are
    /// written only when non-empty.
    /// </summary>
    public class ToastAction
    {
        public string Content { get; set; }

        public string ActionArgs { get; set; }

        public ActivationTypeOption ActionType { get; set; }

        public string ImageUri { get; set; }

        public string HintInputId { get; set; }
    }

    /// <summary>
    /// Selections is created in the constructor so GetToastXmlString can enumerate it for Selection
    /// inputs without a null check.
    /// </summary>
    public class ToastInput
    {
        public enum InputTypeOption
        {
            Text,
            Selection
        }

        public string Id { get; set; }

        public InputTypeOption Type { get; set; }

        public string Title { get; set; }

        public string PlaceHolderContent { get; set; }

        public string DefaultInput { get; set; }

        public List<ToastInputSelection> Selections { get; set; }

        public ToastInput()
        {
            Selections = new List<ToastInputSelection>();
        }
    }

    public class ToastInputSelection
    {
        public string Id { get; set; }

        public string Content { get; set; }
    }

    public class ToastSound
    {
        public string Source { get; set; }

        public bool IsLoop { get; set; }

        public bool IsSilent { get; set; }
    }
}
