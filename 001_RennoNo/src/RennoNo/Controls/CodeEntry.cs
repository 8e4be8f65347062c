/*
 * Splits a numeric code into one single-character text box per digit and keeps the bound Code
 * string in step with the boxes in both directions. Setting Code from outside spreads its digits
 * into the boxes. Typing, pasting or Backspace in a box edits the boxes and then rebuilds Code
 * from their texts. The _misAJourInterne flag is raised during these programmatic writes so the
 * box handler and the Code handler do not re-enter each other.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace RennoNo.Controls;
public class CodeEntry : TemplatedControl
{
    public static readonly StyledProperty<int> LengthProperty =
        AvaloniaProperty.Register<CodeEntry, int>(nameof(Length), 6);

    public static readonly StyledProperty<string?> CodeProperty =
        AvaloniaProperty.Register<CodeEntry, string?>(nameof(Code), defaultBindingMode: BindingMode.TwoWay);

    private Panel? _cases;
    private bool _misAJourInterne;

    public int Length
    {
        get => GetValue(LengthProperty);
        set => SetValue(LengthProperty, value);
    }

    public string? Code
    {
        get => GetValue(CodeProperty);
        set => SetValue(CodeProperty, value);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // If the template has no panel of that name, Boites returns an empty list and every later
        // step does nothing.
        _cases = e.NameScope.Find<Panel>("PART_Cases");
        ConstruireLesCases();
        RepartirDansLesCases(Code ?? string.Empty);
    }

    private void ConstruireLesCases()
    {
        if (_cases is null)
        {
            return;
        }

        _cases.Children.Clear();

        // Boxes are created only here, when the template is applied, one per unit of Length.
        for (int i = 0; i < Length; i++)
        {
            var boite = new TextBox
            {
                MaxLength = 1,
                TextAlignment = TextAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            boite.Classes.Add("caseDeCode");
            boite.TextChanged += (_, _) => CaseModifiee(boite);
            boite.KeyDown += (_, e) => CaseTouche(boite, e);
            _cases.Children.Add(boite);
        }
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == CodeProperty && !_misAJourInterne)
        {
            RepartirDansLesCases(Code ?? string.Empty);
        }
    }

    private void CaseModifiee(TextBox modifiee)
    {
        List<TextBox> boites = Boites();
        int indexInitial = boites.IndexOf(modifiee);
        // Returns while the flag is raised, so the Text writes made by RepartirDansLesCases do not
        // start a second redistribution.
        if (indexInitial < 0 || _misAJourInterne)
        {
            return;
        }

        string nouveauTexte = modifiee.Text ?? string.Empty;
        string chiffres = new([.. nouveauTexte.Where(char.IsDigit)]);

        // Several digits in one box are treated as a paste: the code before this box is kept and
        // the new digits are spread from here on. With Code "12" and "3a45" entered in box 2 of 6,
        // the code becomes "12345" and focus moves to box min(2 + 3, 5) = 5.
        if (chiffres.Length > 1)
        {
            string codeActuel = Code ?? string.Empty;
            var avant = new string([.. codeActuel.Take(indexInitial)]);
            RepartirDansLesCases(avant + chiffres);
            Concentrer(boites, Math.Min(indexInitial + chiffres.Length, boites.Count - 1));
        }
        else if (chiffres.Length == 1)
        {
            modifiee.Text = chiffres;
            if (indexInitial + 1 < boites.Count)
            {
                Concentrer(boites, indexInitial + 1);
            }
        }
        else if (nouveauTexte.Length > 0)
        {
            modifiee.Text = string.Empty;
        }

        Recomposer();
    }

    private void CaseTouche(TextBox modifiee, KeyEventArgs e)
    {
        // Only a Backspace in an already empty box is handled here; otherwise the box deletes its
        // own character.
        if (e.Key != Key.Back || !string.IsNullOrEmpty(modifiee.Text))
        {
            return;
        }

        List<TextBox> boites = Boites();
        int index = boites.IndexOf(modifiee);
        if (index > 0)
        {
            Concentrer(boites, index - 1);
            boites[index - 1].Text = string.Empty;
            Recomposer();
            e.Handled = true;
        }
    }

    private List<TextBox> Boites()
        => _cases is null ? [] : [.. _cases.Children.OfType<TextBox>()];

    private static void Concentrer(List<TextBox> boites, int index)
    {
        TextBox boite = boites[index];
        boite.Focus();
        boite.SelectAll();
    }

    private void RepartirDansLesCases(string code)
    {
        List<TextBox> boites = Boites();
        // Non-digits are dropped and the digits are cut to the number of boxes, so "12-34" in six
        // boxes fills the first four and empties the last two.
        string chiffres = new([.. code.Where(char.IsDigit).Take(boites.Count)]);

        _misAJourInterne = true;
        try
        {
            for (int i = 0; i < boites.Count; i++)
            {
                boites[i].Text = i < chiffres.Length ? chiffres[i].ToString() : string.Empty;
            }
        }
        finally
        {
            _misAJourInterne = false;
        }

        Recomposer();
    }

    private void Recomposer()
    {
        _misAJourInterne = true;
        try
        {
            // Empty boxes add nothing, so Code can be shorter than Length. The flag stops
            // OnPropertyChanged from spreading this value back into the boxes.
            Code = string.Concat(Boites().Select(b => b.Text ?? string.Empty));
        }
        finally
        {
            _misAJourInterne = false;
        }
    }
}
