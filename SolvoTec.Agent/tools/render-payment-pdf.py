"""Renders the payment PDF from the agent's render-input.json."""
import pdfdoc

pdfdoc.main("payment")
