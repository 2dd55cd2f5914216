/*
 * Checks that ProgressControl shows its message in its only Label. It also checks that the value
 * is clamped to its range on the ProgressBar: 150 with a maximum of 100 gives 100, and -5 gives 0.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace App.Licensing.Tests
{
    public class ProgressControlTests
    {
        [Fact]
        public void ShowsTheMessageAndClampsTheValue()
        {
            using (ProgressControl control = new ProgressControl("Checking", 150, 100))
            {
                Assert.Equal("Checking", control.Controls.OfType<Label>().Single().Text);
                Assert.Equal(100, control.Controls.OfType<ProgressBar>().Single().Value);
            }
            using (ProgressControl control = new ProgressControl("Checking", -5, 100))
            {
                Assert.Equal(0, control.Controls.OfType<ProgressBar>().Single().Value);
            }
        }
    }
}
