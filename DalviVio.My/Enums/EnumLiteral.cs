using System;

namespace DalviVio.My.Enums
{
    /// <summary>
    /// Permet de nommer les enumarteurs avec la valeur littérale voulue (plutot que l'identifiant)
    /// </summary>
    public class EnumLiteral : Attribute
    {
        /// <summary>
        /// Texte qui sera afficher dans le designer de formulaire
        /// </summary>
        public string Text { get; }

        /// <summary>
        /// Constructeur de 'EnumLiteral'
        /// </summary>
        /// <param name="text">text a afficher dans le designer de formulaire</param>
        public EnumLiteral(string text)
        {
            // Stored as passed with no check, so a null or empty text is kept and read back
            // through Text.
            this.Text = text;
        }
    }
}
