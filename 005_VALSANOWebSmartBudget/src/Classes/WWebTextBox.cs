/*
 * Wraps an UltraTextEditor as a form control that can resolve its text against a lookup dictionary
 * and copy the chosen record into related controls and table fields. The "..." button and the
 * Enter key open the lookup on demand. Typing sets m_needDictionaryCall, and the Validating
 * handler (also reached through Validate) then resolves the text: a single match is applied
 * directly, several matches are shown for picking, and no match clears the linked fields. Every
 * programmatic text write detaches the TextChanged handler for its duration, so filling or
 * restoring controls never re-arms the pending lookup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;

using Infragistics.Win.UltraWinEditors;
using Infragistics.Win.UltraWinToolTip;
using Infragistics.Win;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.Interfaces;

using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Classes {
    public class WWebTextBox : ControlTemplate {

        /// <summary>
        /// The same instance is stored in the base m_control, so base drawing and attribute code
        /// act on this editor.
        /// </summary>
        readonly UltraTextEditor m_editor;
        
        #region Properties
        public bool Readonly {
            get {
                return m_editor.ReadOnly;
            }
            set {
                m_editor.ReadOnly = value;
            }
        }
        #endregion

        #region Members
        /// <summary>
        /// Outcome of the most recent validation pass; Validate ANDs it with the Cancel flag, and
        /// focus validation overwrites it.
        /// </summary>
        private bool m_validateResult = true;
        /// <summary>
        /// Set by TextChanged only when a DictionaryCode exists, and cleared once a lookup is
        /// applied from one record, a picked record or CallDict; Validating skips the lookup while
        /// it is false.
        /// </summary>
        bool m_needDictionaryCall;

        /// <summary>
        /// Lookup reused by CallDict across button and Enter calls; it is built from the text
        /// present at the first call, and it is reset to null when loading fails so the next call
        /// retries.
        /// </summary>
        Dictionary m_dictionary;
        #endregion

        #region Constructors
        public WWebTextBox( DataRow dataRow)
            : base( dataRow ) {
            m_editor = new UltraTextEditor();
            m_control = m_editor;
            // AttributesDictionary is read in AfterInit when the base raises Initialized, not in
            // the constructor.
            Initialized += new EventHandler( AfterInit );
        }
        #endregion

        #region Events
        protected void AfterInit( object obj, EventArgs args ) {
            m_editor.AutoSize = false;
            m_editor.BackColor = Color.WhiteSmoke;
            m_editor.DisplayStyle = EmbeddableElementDisplayStyle.Office2007;

            // The TextMode value is matched after stripping surrounding quotes and spaces and
            // lower-casing, so "\"MultiLine\"" counts; the control attributes are re-applied only
            // in the multiline case.
            if( AttributesDictionary.ContainsKey( "TextMode" ) &&
                AttributesDictionary[ "TextMode" ].TrimStart( "\" ".ToCharArray() ).TrimEnd( "\" ".ToCharArray() ).ToLower() == "multiline" ) {
                m_editor.Multiline = true;
                SetControlAttribs( AttributesDictionary, m_control );
            }
        }

        public override void Draw( Control placeHolder, UltraToolTipManager toolTipManager ) {
            base.Draw( placeHolder, toolTipManager );

            // A MaxLength of zero or less leaves the editor's own limit unchanged.
            if( MaxLength > 0 ) {
                m_editor.MaxLength = MaxLength;
            }

            // The "..." button and Enter key lookup (the custom method or the built-in directory
            // lookup) are added only once per control, keyed by ObjCode plus "b", so repeated Draw
            // calls do not stack handlers.
            if( !Misc.IsStringEmpty( ControlDictMethod ) || !Misc.IsStringEmpty( DictionaryCode ) ) {
                string buttonKey = string.Format( "{0}b", ObjCode );
                if( m_editor.ButtonsRight.IndexOf( buttonKey ) < 0 ) {
                    EditorButton button = new EditorButton( buttonKey );
                    button.Text = "...";
                    button.Click += new EditorButtonEventHandler( button_Click );
                    m_editor.ButtonsRight.Add( button );
                    m_editor.KeyPress += new KeyPressEventHandler( WWebTextBox_KeyPress );
                }
            }

            // The value, validation and text handlers are attached on every Draw; only the button
            // block above is guarded by its key.
            SetHandlers( true );
        }

        /// <summary>
        /// Removing with a new delegate works because delegates compare by target and method; false
        /// detaches the three handlers attached by true.
        /// </summary>
        protected override void SetHandlers( bool state ) {
            if( state ) {
                m_editor.ValueChanged += new EventHandler( OnChanged );
                m_editor.Validating += new CancelEventHandler( WWebTextBox_Validating );
                m_editor.TextChanged += new EventHandler( WWebTextBox_TextChanged );
            }
            else {
                m_editor.ValueChanged -= new EventHandler( OnChanged );
                m_editor.Validating -= new CancelEventHandler( WWebTextBox_Validating );
                m_editor.TextChanged -= new EventHandler( WWebTextBox_TextChanged );
            }
        }

        /// <summary>
        /// TextChanged is detached while the lookup writes into the controls, so those writes do
        /// not set m_needDictionaryCall. With no custom method, the button opens the built-in
        /// lookup unfiltered and then raises OnCallDictionary with a null text.
        /// </summary>
        private void button_Click( object sender, EditorButtonEventArgs e ) {
            m_editor.TextChanged -= new EventHandler( WWebTextBox_TextChanged );
            if( Misc.IsStringEmpty( ControlDictMethod ) ) {
                CallDict( false );
            }
            OnCallDictionary( this, null );
            m_editor.TextChanged += new EventHandler( WWebTextBox_TextChanged );
        }

        /// <summary>
        /// Enter mirrors the button but opens the built-in lookup filtered and passes the current
        /// text to OnCallDictionary; other keys are ignored.
        /// </summary>
        private void WWebTextBox_KeyPress( object sender, KeyPressEventArgs e ) {
            if( e.KeyChar == '\r' ) {
                m_editor.TextChanged -= new EventHandler( WWebTextBox_TextChanged );
                if( Misc.IsStringEmpty( ControlDictMethod ) ) {
                    CallDict( true );
                }
                OnCallDictionary( this, m_editor.Text );
                m_editor.TextChanged += new EventHandler( WWebTextBox_TextChanged );
            }
        }

        private void WWebTextBox_TextChanged( object sender, EventArgs e ) {
            if( !string.IsNullOrEmpty( DictionaryCode ) ) {
                m_needDictionaryCall = true;
            }
        }

        /// <summary>
        /// Each early exit leaves m_validateResult true: no dictionary, nothing typed since the
        /// last lookup, empty text (after clearing the linked fields) or no FieldKey.
        /// </summary>
        private void WWebTextBox_Validating( object sender, CancelEventArgs e ) {

            m_validateResult = true;

            if( Misc.IsStringEmpty( DictionaryCode ) ) {
                return;
            }

            if( !m_needDictionaryCall ) {
                return;
            }

            if( Misc.IsStringEmpty( Text ) ) {
                ResetControls();
                return;
            }

            if( Misc.IsStringEmpty( FieldKey ) ) {
                return;
            }

            // A custom lost-focus method replaces the built-in lookup entirely; a false return
            // both fails validation and cancels the focus change.
            if( !Misc.IsStringEmpty( ControlLostFocusMethod ) ) {
                m_editor.TextChanged -= new EventHandler( WWebTextBox_TextChanged );
                m_validateResult = OnLostFocus( this, m_editor.Text );
                e.Cancel = !m_validateResult;
                m_editor.TextChanged += new EventHandler( WWebTextBox_TextChanged );
                return;
            }

            // A fresh dictionary filtered by the current text is used here, not the cached
            // m_dictionary.
            Dictionary dictionary = new Dictionary( this, m_editor.Text );
            if( !dictionary.GetDictionaryWithProgress() ) {
                ClientLogger.Error( string.Format( "Не инициализированный справочник при валидации контрола {0}", ObjCode ) );
                e.Cancel = true;
                return;
            }

            m_editor.TextChanged -= new EventHandler( WWebTextBox_TextChanged );

            dictionary.MarkerEnabled = false;
            dictionary.Filtered = true;
            switch( dictionary.State ) {
                // No match: validation fails either way. If Show returns true the linked fields
                // are cleared; otherwise focus is held by cancelling.
                case DictionaryState.NO_RECORDS:
                    m_validateResult = false;
                    if( dictionary.Show() ) {
                        ResetControls();
                    }
                    else {
                        if( e != null ) e.Cancel = true;
                    }
                    break;

                // One match is applied without showing the list, and succeeds only if the record
                // produced Values.
                case DictionaryState.ONE_RECORD:
                    m_needDictionaryCall = false;
                    dictionary.Prepare();
                    SetDictionaryValue( dictionary );
                    m_validateResult = (dictionary.Values != null);
                    break;

                // Several matches require the user to pick one; closing without a pick, or a pick
                // with no Values, clears the linked fields and fails.
                case DictionaryState.MULTI_RECORDS:
                    m_needDictionaryCall = false;
                    if( dictionary.Show() && dictionary.Values != null ) {
                        SetDictionaryValue( dictionary );
                        m_validateResult = true;
                    }
                    else {
                        ResetControls();
                        m_validateResult = false;
                    }
                    break;
            }

            m_editor.TextChanged += new EventHandler( WWebTextBox_TextChanged );
        }

        /// <summary>
        /// Entries are "n.field" (n 0 for this table, otherwise the n-th data relation counting
        /// from 1), "table.field", "field_h" for a hidden value, or a plain control name; e.g.
        /// "2.code" targets the second relation's child table.
        /// </summary>
        private void ResetControls() {
            if( Misc.IsStringEmpty( DictionaryColumnList ) ) {
                ClientLogger.Debug( string.Format( "DictionaryColumnList контрола {0} пуст.", ObjCode ) );
                return;
            }

            // A dotted entry clears the matching control's Text and Value when that control
            // exists, otherwise it writes DBNull into the table field; "_h" entries clear only
            // Value, and plain names clear only Text.
            string[] fields = DictionaryColumnList.ToLower().Split( ',' );
            foreach( string field in fields ) {
                string fieldName = field.ToLower().Trim();

                if( fieldName.Contains( "." ) ) {
                    string[] tableAndField = fieldName.Split( '.' );
                    int relationNumber;

                    string tableName;
                    if( !int.TryParse( tableAndField[0], out relationNumber ) ) {
                        tableName = tableAndField[0];
                    }
                    else if( relationNumber > 0 ) {
                        tableName = this.DocumentControls.Document.Data.Relations[relationNumber - 1].ChildTable;
                    }
                    else {
                        tableName = this.Alias;
                    }

                    IControl control = this.DocumentControls.GetControl( tableName, tableAndField[1] );
                    if( control == null ) {
                        this.DocumentControls.SetValueToTable( tableName, tableAndField[1], DBNull.Value );
                    }
                    else {
                        control.Text = "";
                        control.Value = "";
                    }

                }

                else if( fieldName.EndsWith( "_h" ) ) {
                    // Only the "_h" suffix is cut, so a name ending in "h" keeps that letter.
                    this.DocumentControls[fieldName.Substring( 0, fieldName.Length - 2 )].Value = null;
                }
                else {
                    this.DocumentControls[fieldName].Text = string.Empty;
                }
            }
        }

        /// <summary>
        /// Values are mapped by position onto DictionaryColumnList. For example, the list
        /// "name,1.code,id_h" with values ["A","","7"] sets name's Text to "A", sets the first
        /// relation's code to null because "" becomes null, and sets the Value of control id to
        /// "7". A count mismatch logs the error, shows a message and writes nothing.
        /// </summary>
        public void SetDictionaryValue( Dictionary dictionary ) {
            if( dictionary == null || dictionary.Values == null || dictionary.Values.Length == 0 ) {
                return;
            }

            // The list is not lower-cased as a whole here; each entry is lower-cased and trimmed
            // inside the loop.
            string[] dictionaryFieldList = DictionaryColumnList.Trim().Split( ',' );

            if( dictionary.Values.Length != dictionaryFieldList.Length ) {
                ClientLogger.Error( string.Format( "Не совпадает количество справочных значение DictionaryFieldList и DictionaryColumnList в {0}", ObjCode ) );
                MessageBox.Show( string.Format( "Не совпадает длина DictionaryFieldsList и DictionaryColumnList в {0}.", ObjCode ) );
                return;
            }

            for( int i = 0; i < dictionaryFieldList.Length; i++ ) {
                string field = dictionaryFieldList[i].ToLower().Trim();
                string value = dictionary.Values[i];
                if( value == string.Empty ) {
                    value = null;
                }

                IControl textControl = null;
                IControl valueControl = null;
                if( field.Contains( "." ) ) {
                    string[] tableAndField = field.Trim().Split( '.' );
                    // A number names the table as in ResetControls: 0 this table, n the n-th relation.
                    int relationNumber;
                    string tableName = !int.TryParse( tableAndField[0], out relationNumber ) ? tableAndField[0]
                        : relationNumber > 0 ? this.DocumentControls.Document.Data.Relations[relationNumber - 1].ChildTable : this.Alias;
                    IControl tableControl = this.DocumentControls.GetControl( tableName, tableAndField[1] );
                    if( tableControl != null ) {
                        // A dotted entry fills Text when the control's FieldData names that same
                        // field (case-insensitively); otherwise the value goes to the control's
                        // Value.
                        if( tableControl.FieldData.Equals( tableAndField[1], StringComparison.InvariantCultureIgnoreCase ) ) {
                            textControl = tableControl;
                        }
                        else {
                            valueControl = tableControl;
                        }
                    }

                }

                else if( field.EndsWith( "_h" ) ) {
                    valueControl = this.DocumentControls[field.Substring( 0, field.Length - 2 )];
                }
                else {
                    textControl = this.DocumentControls[field];
                }

                // A value longer than a positive MaxLength on an editor target is cut after a
                // warning: a limit of 5 turns "ABCDEFG" into "ABCDE".
                if( textControl == null ) {
                    if( valueControl != null ) {
                        valueControl.Value = value;
                    }
                }
                else {
                    TextEditorControlBase editor = textControl.ThisControl as TextEditorControlBase;
                    if( editor != null ) {
                        int maxLength = editor.MaxLength;
                        if( value != null && maxLength > 0 && value.Length > maxLength ) {
                            MessageBox.Show( "Длина вставляемой строки превышает максимально допустимую. Строка будет обрезана", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Warning );
                            value = value.Substring( 0, maxLength );
                        }
                    }
                    textControl.Text = value;
                }
            }
        }

        /// <summary>
        /// Loads the cached dictionary on first use, shows it filtered or not, and applies the
        /// picked record. When Show returns false nothing is written and the pending-lookup flag
        /// stays as it was.
        /// </summary>
        private void CallDict( bool filter ) {
            if( Misc.IsStringEmpty( DictionaryCode ) ) {
                return;
            }

            if( m_dictionary == null ) {
                m_dictionary = new Dictionary( this, m_control.Text );
                if( !m_dictionary.GetDictionaryWithProgress() ) {
                    m_dictionary = null;
                    ClientLogger.Error( string.Format( "Не удалось получить справочник {0} контрола {1}", DictionaryCode, ObjCode ) );
                    return;
                }
            }

            m_dictionary.Filtered = filter;
            m_dictionary.MarkerEnabled = false;
            if( !m_dictionary.Show() ) {
                return;
            }
            SetDictionaryValue( m_dictionary );
            m_needDictionaryCall = false;
        }
        #endregion

        #region Public
        protected override string GetText() {
            return m_editor.Text;
        }

        protected override void SetText( string text ) {
            m_editor.Text = text;
        }

        /// <summary>
        /// Pairs the editor text with the value held in the base m_content, which lookups set
        /// through Value.
        /// </summary>
        public override ControlContent GetContent() {
            return new ControlContent( m_editor.Text, m_content.Value );
        }

        /// <summary>
        /// TextChanged is detached so that restoring saved content does not trigger a lookup; null
        /// clears both the text and the value.
        /// </summary>
        public override void SetControlContent( ControlContent controlContent ) {
            m_editor.TextChanged -= new EventHandler( WWebTextBox_TextChanged );

            if( controlContent == null ) {
                m_editor.Text = null;
                m_content.Value = null;
            }
            else {
                m_editor.Text = controlContent.Text;
                m_content.Value = controlContent.Value;
            }

            m_editor.TextChanged += new EventHandler( WWebTextBox_TextChanged );
        }

        protected override void ProcessMaxLength() {
            m_editor.MaxLength = MaxLength;
        }

        /// <summary>
        /// Runs the same path as focus validation, with needCall deciding whether the lookup runs
        /// even if nothing was typed; any failure or cancel clears the linked fields before
        /// returning false.
        /// </summary>
        public override bool Validate( bool needCall ) {
            CancelEventArgs cancelArgs = new CancelEventArgs( false );
            m_needDictionaryCall = needCall;
            this.WWebTextBox_Validating( null, cancelArgs );
            m_validateResult = (!cancelArgs.Cancel && m_validateResult);
            if( !m_validateResult ) {
                this.ResetControls();
            }
            return m_validateResult;
        }

        /// <summary>
        /// Only applies ReadonlyColor when read-only; an editable editor keeps its current
        /// background.
        /// </summary>
        protected override void SetReadonlyColor() {
            if( m_editor.ReadOnly ) {
                m_editor.BackColor = ReadonlyColor;
            }
        }
        #endregion
    }
}
