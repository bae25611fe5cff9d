/*
 * Shares the control search that the form tests use and checks that only a 64-character lowercase
 * hex code enables consulting. Parallel runs are off for the whole assembly.
 */
using System.Linq;
using System.Windows.Forms;
using JALLEFEN;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StartTests
{
    /// <summary>
    /// Searches depth-first: a child is returned if it is a T with the given text, otherwise its
    /// own children are searched. The first match in control order wins, and the result is null if
    /// nothing matches.
    /// </summary>
    internal static T Find<T>(Control root, string text = null) where T : Control
    {
        return root.Controls.Cast<Control>().Select(c => c is T && (text == null || c.Text == text) ? (T)c : Find<T>(c, text)).FirstOrDefault(c => c != null);
    }

    [Fact]
    public void FirstStateEnablesConsultOnlyForA64CharacterLowercaseHexCode()
    {
        using (var form = new ClientForm())
        {
            var code = Find<TextBox>(form); var consult = Find<Button>(form, "Consultar código");
            Assert.False(consult.Enabled);
            code.Text = new string('a', 63); Assert.False(consult.Enabled);
            code.Text = new string('A', 64); Assert.False(consult.Enabled);
            code.Text = new string('a', 63) + "0"; Assert.True(consult.Enabled);
            Assert.False(Find<Button>(form, "Executar testes").Enabled);
            Assert.False(Find<Button>(form, "Autorizar envio dos resultados").Enabled);
        }
    }
}
