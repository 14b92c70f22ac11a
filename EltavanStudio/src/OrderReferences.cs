/*
 * Shows an order id and a payment id in two read-only rows, each with a copy button. ShowIds fills
 * both fields and decides what is visible: the payment row shows only when the payment id passes
 * the format check, and the whole panel shows only when the order id is not empty.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;
namespace Eltavan.Studio {
/// <summary>Copyable order and Asaas payment ids.</summary>
internal sealed class OrderReferences : TableLayoutPanel {
	private readonly TextBox order;
	private readonly TextBox payment;
	internal OrderReferences() {
		ColumnCount=3; RowCount=2; AutoSize=true; AutoSizeMode=AutoSizeMode.GrowAndShrink;
		Padding=new Padding(8,2,8,2);
		ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));
		ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		RowStyles.Add(new RowStyle(SizeType.AutoSize)); RowStyles.Add(new RowStyle(SizeType.AutoSize));
		// The row index passed here must match the row test in ShowIds, which hides every control
		// in row 1 when the payment field is empty.
		order=AddId(0,"ID do pedido"); payment=AddId(1,"ID da cobrança Asaas");
	}
	private TextBox AddId(int row,string caption){
		Label label=StudioDesign.Text(caption,9F,false); label.AutoSize=true; label.Anchor=AnchorStyles.Left;
		TextBox field=new TextBox{ReadOnly=true,AccessibleName=caption,Dock=DockStyle.Fill,Margin=new Padding(5)};
		Button copy=StudioDesign.Action("Copiar",false); copy.AutoSize=true; copy.AccessibleName="Copiar "+caption;
		// An empty field copies nothing. If the clipboard is busy and throws, the field's text is
		// selected so it can be copied by hand.
		copy.Click+=delegate{ if(field.TextLength==0)return; try{Clipboard.SetText(field.Text);}catch(System.Runtime.InteropServices.ExternalException){
			field.Focus();field.SelectAll();} };
		Controls.Add(label,0,row); Controls.Add(field,1,row); Controls.Add(copy,2,row); return field;
	}
	/// <summary>Shows the order id and, only when it is well formed, the Asaas payment id.</summary>
	internal void ShowIds(string id,string asaasId){
		// Only ids that are "pay_" plus 1 to 100 letters, digits, underscores or hyphens are
		// shown: "pay_ab-1" is kept, while "pay_" or "pay ab" becomes blank.
		order.Text=id??""; payment.Text=asaasId!=null&&Regex.IsMatch(asaasId,@"\Apay_[A-Za-z0-9_-]{1,100}\z")?asaasId:"";
		foreach(Control c in Controls)if(GetRow(c)==1)c.Visible=payment.TextLength>0; Visible=order.TextLength>0;
	}
}
}
