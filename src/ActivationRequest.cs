namespace App.Licensing
{
    /// <summary>
    /// An activation key and its user data, sent to the licence service through the client.
    /// </summary>
    internal sealed class ActivationRequest
    {
        private readonly ActivationClient client;

        public ActivationRequest(ActivationClient client)
        {
            this.client = client;
        }

        public string Key { get; set; }

        public string UserData { get; set; }

        public ActivationOption Option { get; set; }

        public bool Run()
        {
            return client.Fetch(Key, UserData) == ActivationResult.Activated;
        }
    }
}
